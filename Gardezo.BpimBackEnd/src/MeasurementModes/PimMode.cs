/*
 * Runs the swept PIM measurement mode. It turns the engineering or production state into a list of
 * PimSweep segments, runs them one after another on the transceiver's sweeper, and turns each
 * sweeper result into points, peaks and lead values that it publishes through OnMeasurement.
 * Configure builds the sweeps per product and receive band, and ValidateConfiguration repeats that
 * logic without touching hardware. StartSweeping launches sweep 0, then OnTransceiverSweeperResult
 * advances m_sweepIndex and m_pointIndex until the last sweep finishes, and restarts in
 * engineering continuous use. Most entry points first hop onto the instrument thread, and
 * transmitter state events can stop or restart sweeping unless SetTonesOn has raised
 * m_ignoreTransceiverStateChange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Gardezo.Platform;
using Gardezo.Platform.Csv;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;

using Gardezo.BpimCommon;
using MeasurementType = Gardezo.BpimCommon.MeasurementType;
using BandData = Gardezo.BpimCommon.InstrumentConfiguration.BandData;
using Gardezo.BpimCore.FrontEnd;

using Gardezo.IqaCore;

using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimBackEnd.MeasurementModes
{
    /// <summary>
    /// Swept PIM mode. It keeps the configured sweeps and the position inside the current run,
    /// while the transceiver, instrument, m_data and ConfigurationStatus it works with are
    /// inherited from Mode.
    /// </summary>
    internal class PimMode : Mode
    {
        /// <summary>
        /// Sweeps built by the most recent Configure call, run in list order. Index 0 also sets the
        /// ports and the parking frequencies. The list is replaced as a whole on every Configure,
        /// so after a configuration that built nothing it is empty.
        /// </summary>
        private List<PimSweep> m_sweeps = [];
        /// <summary>
        /// Index into m_sweeps of the sweep now running. StartSweeping resets it to 0 and
        /// OnTransceiverSweeperResult advances it when a non-final sweep finishes. It is also the
        /// key for Points and for Metadata, so segment i always belongs to sweep i.
        /// </summary>
        private int m_sweepIndex;
        /// <summary>
        /// Position of the next stored point within the current sweep's segment. It grows only for
        /// points that are not spurs and returns to 0 at the start of each sweep.
        /// </summary>
        private int m_pointIndex;
        /// <summary>
        /// True only while SetTonesOn is switching the transmitters. It makes
        /// OnTransceiverStateChanged ignore the state changes that switch causes, so they do not
        /// stop or restart sweeps.
        /// </summary>
        private bool m_ignoreTransceiverStateChange;

        /// <summary>
        /// Registers under ModeId.Pim. No hardware is touched until Activate runs.
        /// </summary>
        public PimMode(Instrument instrument) : base(ModeId.Pim, instrument)
        {
        }

        public override async Task Activate()
        {
            // The same re-entry pattern is used throughout. Off the instrument thread the call is
            // replayed there and awaited, and the outer call then returns without running the body
            // a second time.
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Activate);
                return;
            }

            // Runtime flags are reset before any hardware call, so even a failed activation leaves
            // the mode active, unpaused and at zero progress. m_tx1On and m_tx2On are the saved
            // tone states that ResumeMeasurements restores.
            Active = true;
            SweepProgress = 0;
            Paused = false;
            m_tx1On = false;
            m_tx2On = false;

            m_instrument.InstrumentLogger?.LogInfo("Activating Swept PIM Mode");

            // Publishes an empty data set first, so listeners clear what an earlier mode displayed
            // before configuration completes.
            MeasurementData data = new(true);
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));

            try
            {
                // Power-and-bias runs only when a transmitter reports Off. A Faulted or running
                // transmitter is left as it is, and both tones are then forced off.
                if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off)
                {
                    m_instrument.PowerAndBiasTransmitters();
                }

                m_transceiver.EnableSynths(true);
                m_transceiver.RxAttennuatorControlEnabled = true;
                await SetTonesOn(false);
            }
            catch (Exception ex)
            {
                // Hardware setup errors are only logged. Activation carries on and configuration
                // is still attempted below.
                m_instrument.InstrumentLogger?.LogError("[PimMode.Activate]", ex);
            }

            // Subscribing before Configure lets results reach OnTransceiverSweeperResult as soon
            // as any sweep starts. Deactivate removes this handler.
            m_transceiver.Sweeper.Result += OnTransceiverSweeperResult;
            // Configure(false) builds the sweeps without starting them. On success, Reset below is
            // what starts sweeping in engineering continuous use.
            ModeConfigurationResult configurationResult = await Configure(false);
            if (!configurationResult.Configured && m_resettingState)
            {
                // We have recursed infinitely and have failed anyway
                m_instrument.AddNotification(null, new Notification(NotificationType.Error,
                    "Error while activating Swept PIM Mode", "Invalid Default State File",
                    configurationResult.ConfigurationErrorMessage));
            }
            else if (!configurationResult.Configured)
            {
                // On a first failure the instrument state is reset to defaults, with
                // m_resettingState marking the attempt. If that reset re-enters Activate and
                // configuration still fails, the branch above reports an error instead of
                // resetting again.
                m_instrument.InstrumentLogger?.LogWarning("Resetting State. Failed to configure when activating PIM mode.  " + configurationResult.ConfigurationErrorMessage);

                m_resettingState = true;

                await m_instrument.ResetState();

                m_resettingState = false;
            }
            else
            {
                // Success path, in order: Reset publishes fresh data and may start continuous
                // sweeping, ResetPeaks clears the per-product peaks, and only then are the
                // transmitter state events hooked.
                await Reset();
                await ResetPeaks();
                m_transceiver.Tx[TransmitterID.Tx1].StateChanged += OnTransceiverStateChanged;
                m_transceiver.Tx[TransmitterID.Tx2].StateChanged += OnTransceiverStateChanged;
            }
        }

        public override async Task Deactivate()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Deactivate);
                return;
            }

            // Active is cleared and every handler is removed before stopping, so late sweeper
            // results and transmitter events are no longer handled. Removing a StateChanged
            // handler that was never added, as after a failed configure in Activate, does nothing
            // for C# events.
            Active = false;
            m_transceiver.Sweeper.Result -= OnTransceiverSweeperResult;
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged -= OnTransceiverStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged -= OnTransceiverStateChanged;

            try
            {
                // Stop errors are logged here so the final publish below still happens.
                await StopMeasurement();
            }
            catch (Exception ex)
            {
                m_instrument.InstrumentLogger?.LogError("[PimMode.Deactivate]", ex);
            }

            // The final publish keeps the current metadata but sets each known product's peak to
            // null.
            MeasurementData data = new(true);
            data.Metadata = m_data.Metadata;
            foreach (Product p in m_data.Peak.Keys)
            {
                data.Peak[p] = null;
            }
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
        }

        public override async Task Reset()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Reset);
                return;
            }

            MeasurementData data = new(true);

            // Stops any running sweep and clears Paused. The new data keeps the metadata, and in
            // production use it carries no peak entries, since only engineering use copies them.
            StopSweeping(false);
            Paused = false;

            data.Metadata = m_data.Metadata;
            if (m_instrument.Use == Use.Engineering)
            {
                data.Peak = new Dictionary<Product, MeasurementPoint>(m_data.Peak);  // Peaks must be reset with ResetPeaks Command
            }

            // Sweeping restarts at once only in engineering continuous trigger mode. Other cases
            // wait for Trigger.
            if (m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                await StartSweeping();
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
        }

        public override async Task ResetPeaks()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(ResetPeaks);
                return;
            }

            // Builds a data set whose Peak map holds null for every product that m_data currently
            // has a peak slot for. Publishing it clears those peaks.
            MeasurementData data = new(false);
            foreach (Product p in m_data.Peak.Keys)
            {
                data.Peak[p] = null;
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
        }

        public override async Task Trigger()
        {
            // Unlike StartSweeping, which only posts a notification, Trigger throws when the mode
            // is not configured, so the caller receives the configuration error text.
            if (!ConfigurationStatus.Configured)
            {
                throw new InvalidOperationException("Mode must be successfully configured for production use before Trigger can be called. "
                    + ConfigurationStatus.ConfigurationErrorMessage);
            }

            // Polls every 100 ms until both transmitters report Biased, for at most 10000 ms of
            // TickCount. For example, biasing that finishes at 2.3 s ends the loop on the poll
            // near 2.4 s. After a timeout it still calls StartSweeping, whose own transmitter
            // checks then decide.
            var biasCheckTime = Environment.TickCount;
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

            // The sweeper is stopped before the tones are switched off. SetTonesOn also stops it,
            // but only when some tone is still on.
            StopSweeping(false);
            await SetTonesOn(false);
        }

        public override async Task PauseMeasurements()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(PauseMeasurements);
                return;
            }

            // Tone on-states are captured before SetTonesOn turns them off, so ResumeMeasurements
            // restores exactly the tones that were on. Paused is set first, so the tone change
            // cannot restart sweeping.
            m_tx1On = m_transceiver.Tx[TransmitterID.Tx1].On;
            m_tx2On = m_transceiver.Tx[TransmitterID.Tx2].On;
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

            Paused = false;
            // Restores the saved tones. If either one stays Off, StartSweeping logs and returns,
            // so a pause taken with the tones off resumes without sweeping.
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

            // The shortcut applies only to turning off. A request to turn on always goes through
            // SetTxOn, even if both tones are already on.
            if (!tonesOn && !m_transceiver.Tx[TransmitterID.Tx1].On && !m_transceiver.Tx[TransmitterID.Tx2].On)
            {
                // Already off
                return;
            }

            try
            {
                // The ignore flag is raised before the stop and the switch, and it is cleared in
                // finally, so a throwing SetTxOn cannot leave state events ignored for good.
                m_ignoreTransceiverStateChange = true;
                StopSweeping(false);
                await m_instrument.SetTxOn(null, tonesOn, tonesOn);
            }
            catch (Exception ex)
            {
                m_instrument.InstrumentLogger?.LogError("Set Tx " + (tonesOn ? "on" : "off") + " failed.", ex);
            }
            finally
            {
                m_ignoreTransceiverStateChange = false;
            }

            // After switching, sweeping is only considered when the mode is configured and neither
            // transmitter is Off or Faulted. Turning tones off therefore ends here as soon as a
            // transmitter reports Off.
            if ((!ConfigurationStatus.Configured) ||
                m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Faulted ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Faulted)
            {
                return;
            }

            // Restarts only an active, unpaused mode in engineering continuous trigger mode.
            if (Active && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                await StartSweeping();
            }
        }

        /// <summary>
        /// Handler for both transmitters' StateChanged events. Being async void, it cannot be
        /// awaited: off-thread calls are handed to the instrument thread without waiting, and
        /// errors from the sweep calls are caught and logged here.
        /// </summary>
        private async void OnTransceiverStateChanged(object sender, EventArgs<TxState> eventArgs)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => OnTransceiverStateChanged(sender, eventArgs));
                return;
            }

            // Ignores changes caused by SetTonesOn itself, and does nothing until a configuration
            // has succeeded.
            if (m_ignoreTransceiverStateChange)
            {
                return;
            }

            if (!ConfigurationStatus.Configured)
            {
                return;
            }

            // If either transmitter becomes Off or Faulted, the sweep is stopped with alarm
            // checking turned on.
            if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Faulted ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Faulted)
            {
                try
                {
                    StopSweeping(true);
                }
                catch (Exception ex)
                {
                    m_instrument.InstrumentLogger?.LogError("Failed to stop sweep.", ex);
                }
            }
            else if ((ConfigurationStatus.Configured) && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                // When both transmitters are usable in an unpaused engineering continuous run, the
                // sweep is stopped and then restarted from sweep 0, because StartSweeping resets
                // both indices.
                try
                {
                    StopSweeping(true);
                    await StartSweeping();
                }
                catch (Exception ex)
                {
                    m_instrument.InstrumentLogger?.LogError("Failed to restart sweep.", ex);
                }
            }
        }

        public override Task ExportPlotData(string pimUnits)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => ExportPlotData(pimUnits));
            }

            // A new MeasurementData is built from m_data on the instrument thread, and the
            // background task reads only that object. The method returns at once; the CSV is
            // written by the Task.Run task, which the returned task does not track.
            MeasurementData data = new(m_data);

            Task.Run(() =>
            {
                string serialNumber = m_transceiver.SerialNumber;
                // Files go to a Reports folder under the user's Documents folder, with one
                // subfolder per instrument Id and Model; CreateDirectory leaves an existing folder
                // alone. The timestamp has one-second resolution, so two exports in the same
                // second share a name and File.WriteAllText replaces the earlier file.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server", "Reports", $"{m_instrument.Id}-{m_instrument.Model}");
                Directory.CreateDirectory(folder);
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Any unit text other than "dBc" exports dBm values, while the column headers show
                // the given text unchanged.
                Unit unit = pimUnits == "dBc" ? Unit.dBc : Unit.dBm;

                List<CsvGroup> csv = [];

                // Layout: one header group, then one group per non-empty segment, each holding a
                // Peak table and a Data table.
                CsvGroup header = new();
                header.Items.Add(new CsvProperty() { Name = "MeasurementType", Value = "Swept PIM" });
                header.Items.Add(new CsvProperty() { Name = "Instrument", Value = m_instrument.Model + " (" + serialNumber + ")" });
                csv.Add(header);

                // Points is keyed by sweep index, the same key as Metadata, so each group is named
                // after its sweep's product. A segment with no items is skipped entirely.
                foreach (KeyValuePair<int, Segment<MeasurementPoint>> seg in data.Points)
                {
                    if (seg.Value.Items.Count < 1)
                    {
                        continue;
                    }

                    CsvGroup group = new() { Name = $"{data.Metadata[seg.Key].Product} Trace" };

                    var peakTable = new CsvTable() { Name = "Peak" };
                    peakTable.Columns.Add("IM Frequency (MHz)");
                    peakTable.Columns.Add("IM Power (" + pimUnits + ")");
                    var dataTable = new CsvTable() { Name = "Data" };
                    dataTable.Columns.Add("IM Frequency (MHz)");
                    dataTable.Columns.Add("IM Power (" + pimUnits + ")");
                    dataTable.Columns.Add("F1 (MHz)");
                    dataTable.Columns.Add("F2 (MHz)");
                    dataTable.Columns.Add("P1 (dBm)");
                    dataTable.Columns.Add("P2 (dBm)");

                    // The peak search starts at X = 0, Y = -1000, and only a strictly larger value
                    // replaces it, so the first of equal maxima wins. If every value is at or
                    // below -1000, the Peak row reports 0 MHz.
                    PointD peak = new(0, -1000);
                    foreach (MeasurementPoint p in seg.Value.Items)
                    {
                        // Stored values are in dBm, and the conversion to the requested unit uses
                        // both tones' power setpoints. Frequencies are stored in kHz and written
                        // in MHz, so an X of 1710500 kHz is written as 1710.5.
                        double y = Platform.Units.Units.Convert(unit, p.Y, Unit.dBm, p.Tx[TransmitterID.Tx1].PowerSetPoint_dBm, p.Tx[TransmitterID.Tx2].PowerSetPoint_dBm);
                        // Invariant culture keeps '.' as the decimal separator whatever the
                        // machine's locale.
                        dataTable.Data.Add([(p.X / 1000.0).ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture),
                            (p.Tx[TransmitterID.Tx1].Frequency_kHz / 1000.0).ToString(CultureInfo.InvariantCulture), (p.Tx[TransmitterID.Tx2].Frequency_kHz / 1000.0).ToString(CultureInfo.InvariantCulture),
                            p.Tx[TransmitterID.Tx1].Power_dBm.ToString(CultureInfo.InvariantCulture), p.Tx[TransmitterID.Tx2].Power_dBm.ToString(CultureInfo.InvariantCulture)
                        ]);

                        if (y > peak.Y)
                        {
                            peak.X = p.X;
                            peak.Y = y;
                        }
                    }

                    peakTable.Data.Add([(peak.X / 1000.0).ToString(CultureInfo.InvariantCulture), peak.Y.ToString(CultureInfo.InvariantCulture)]);
                    group.Items.Add(peakTable);
                    group.Items.Add(dataTable);
                    csv.Add(group);
                }

                string result = CsvUtils.Serialize(csv);
                string fileName = $"PIMvsFrequency_{timestamp}.csv";
                File.WriteAllText(Path.Combine(folder, fileName), result);
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the same checks and sweep building as Configure, against a ModeConfiguration. It
        /// does not touch hardware, m_sweeps or ConfigurationStatus, and it returns on the first
        /// failed check with that check's message. A missing cable loss fails here, where Configure
        /// would write 0 dB.
        /// </summary>
        public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
        {
            ModeConfigurationResult result = new();
            result.Configured = true;

            // First() throws when no transmit port is set. Every entry must name the same port as
            // the first.
            FrontPort txPort = m.TxPorts.Values.First();
            foreach (FrontPort p in m.TxPorts.Values)
            {
                if (p != txPort)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                    return result;
                }
            }

            if (m.Tx1Power_dBm == null || m.Tx2Power_dBm == null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Both Tone1 and Tone2 need to have a transmit power value selected";
                return result;
            }
            // A cable loss is required for the transmit port because it is added to both tone
            // powers below.
            if ((m.TestPortCableLosses_dB == null) || (!m.TestPortCableLosses_dB.ContainsKey(txPort)))
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Tx port";
                return result;
            }

            // Power limits come from the first instrument band only, and each tone's setpoint plus
            // cable loss must lie in that tone's own range. For example, 43 dBm with 0.5 dB of
            // loss is checked as 43.5 dBm. The message shows the larger setpoint and the Tx1
            // range.
            KeyValuePair<string, BandData> band = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
            if (band.Value.Stimulus.Tx[nameof(TransmitterID.Tx1)].PowerRange_dBm.Contains(m.Tx1Power_dBm.Value + m.TestPortCableLosses_dB[txPort])
            && band.Value.Stimulus.Tx[nameof(TransmitterID.Tx2)].PowerRange_dBm.Contains(m.Tx2Power_dBm.Value + m.TestPortCableLosses_dB[txPort]))
            {
                // Power is in valid range. Do nothing
            }
            else
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = string.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm", Math.Max(m.Tx1Power_dBm.Value, m.Tx2Power_dBm.Value), m.TestPortCableLosses_dB[txPort], band.Value.Stimulus.Tx[nameof(TransmitterID.Tx1)].PowerRange_dBm);
                return result;
            }

            // Receive ports must likewise all match. rxPort is overwritten later, per receive
            // band, by TryGetValue.
            FrontPort rxPort = m.RxPorts.Values.First();
            foreach (FrontPort p in m.RxPorts.Values)
            {
                if (p != rxPort)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
                    return result;
                }
            }

            // The sweep ranges and the step are nullable here and are required before any sweep
            // can be built.
            if (m.Tx1SweepRange_kHz == null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Tx1 sweep range has not been set";
                return result;
            }

            if (m.Tx2SweepRange_kHz == null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Tx2 sweep range has not been set";
                return result;
            }

            if (m.TxSweepStep_kHz == null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Sweep frequency step size has not been set";
                return result;
            }

            Dictionary<string, FrontEndConfiguration.TxBand> txBands = m_instrument.Bpim.FrontEnd.Configuration.TxBands;

            // A range is moving when its start and end differ. An IM product gets a Tx1-swept
            // sweep when Tx1 moves or both tones are fixed, and a Tx2-swept sweep when Tx2 moves,
            // so with both tones moving one product and band can yield two sweeps.
            bool tx1RangeIsMoving;
            bool tx2RangeIsMoving;
            tx1RangeIsMoving = m.Tx1SweepRange_kHz.Start != m.Tx1SweepRange_kHz.End;
            tx2RangeIsMoving = m.Tx2SweepRange_kHz.Start != m.Tx2SweepRange_kHz.End;
            bool areBothFixed = (m.Tx1SweepRange_kHz.Start == m.Tx1SweepRange_kHz.End) && (m.Tx2SweepRange_kHz.Start == m.Tx2SweepRange_kHz.End);

            List<PimSweep> sweeps = [];
            // Sweeps are built for each non-null product, crossed with each receive band whose
            // configured port belongs to that band.
            foreach (Product p in m.Products)
            {
                if (p == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, FrontEndConfiguration.RxBand> kvp in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
                {
                    // TryGetValue writes rxPort, so every Measurement below uses the port
                    // configured for this receive band.
                    if (!m.RxPorts.TryGetValue(kvp.Key, out rxPort) || !kvp.Value.Ports.Contains(rxPort))
                    {
                        continue;
                    }

                    if (p.Type == ProductType.IM)
                    {
                        // Tx1-swept IM sweep. It requires Tx2's end to be at or above Tx1's start.
                        if (m.Tx2SweepRange_kHz.End >= m.Tx1SweepRange_kHz.Start && (
                            tx1RangeIsMoving || areBothFixed))
                        {
                            // The product derives the receive step from the transmit step for the
                            // swept tone.
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx1, m.TxSweepStep_kHz.Value);
                            List<Range> frontEndTx1Ranges = [];
                            List<double> frontEndTx2Frequencies_kHz = []; // 2 Values used to define PimSweep
                            List<PimSweep> validSweeps = [];
                            // For each transmit band on the port, this keeps the part of the Tx1
                            // sweep range inside the band. It also collects up to two fixed Tx2
                            // candidates: the sweep end if the band covers it, otherwise the
                            // band's Tx2 end if the sweep covers that, and likewise for the start.
                            // For example, a band Tx2 range of 300..350 with a sweep of 320..400
                            // gives 350 and 320. Duplicates are skipped.
                            foreach (KeyValuePair<string, FrontEndConfiguration.TxBand> txBand in txBands)
                            {
                                if (!txBand.Value.Ports.Contains(txPort))
                                {
                                    continue;
                                }
                                Range frontEndTx1Range = txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Intersect(m.Tx1SweepRange_kHz);
                                if (!frontEndTx1Range.IsEmpty && !frontEndTx1Ranges.Contains(frontEndTx1Range))
                                {
                                    frontEndTx1Ranges.Add(frontEndTx1Range);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(m.Tx2SweepRange_kHz.End) && !(frontEndTx2Frequencies_kHz.Contains(m.Tx2SweepRange_kHz.End)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(m.Tx2SweepRange_kHz.End);
                                }
                                else if (m.Tx2SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End) && !(frontEndTx2Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(m.Tx2SweepRange_kHz.Start) && !(frontEndTx2Frequencies_kHz.Contains(m.Tx2SweepRange_kHz.Start)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(m.Tx2SweepRange_kHz.Start);
                                }
                                else if (m.Tx2SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start) && !(frontEndTx2Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start);
                                }
                            }

                            // Each Tx1 range is paired with each Tx2 candidate at or above its
                            // start, and the span is cut at the candidate. For example, the range
                            // 100..200 with candidate 150 gives 100..150, with 250 it gives
                            // 100..200, and 90 is skipped.
                            foreach (Range tx1Range in frontEndTx1Ranges)
                            {
                                foreach (double tx2Frequency_kHz in frontEndTx2Frequencies_kHz)
                                {
                                    if (tx2Frequency_kHz < tx1Range.Start)
                                    {
                                        continue;
                                    }

                                    Range rxRange = new(tx1Range.Start, Math.Min(tx1Range.End, tx2Frequency_kHz));
                                    // Each combination is screened by CheckSweepIsValid. Any
                                    // exception from the check or the constructor is swallowed, so
                                    // that combination is simply dropped.
                                    try
                                    {
                                        if (PimSweep.CheckSweepIsValid(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch), m_transceiver.Configuration.Synth.FrequencyResolution_kHz, tx2Frequency_kHz, rxRange, rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz))
                                        {
                                            PimSweep sweep = new(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                    tx2Frequency_kHz,
                                                    rxRange,
                                                    rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz);
                                            // Every sweep is built with the same guard band,
                                            // TX_GUARD_BAND_KHZ, to AvoidTxCollisions.
                                            sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);

                                            // After guard-band trimming a sweep needs more than
                                            // one point. The exception is when both tones are
                                            // fixed, where a single-point sweep is accepted.
                                            if (sweep.PointCount > 1 || areBothFixed)
                                            {
                                                validSweeps.Add(sweep);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }
                                }
                            }

                            if (validSweeps.Count > 0) // There may be some sweeps with spans less than 1. Pick on with largest span
                            {
                                // Only one sweep per product and receive band is kept: the one
                                // whose RxRange_kHz has the largest span. maxRxRange starts empty,
                                // so the first candidate is always taken, and ties keep the
                                // earlier one; spans of 40, 60 and 60 select index 1.
                                Range maxRxRange = new();
                                int index = 0;
                                for (int i = 0; i < validSweeps.Count; i++)
                                {
                                    if (maxRxRange.IsEmpty || validSweeps[i].RxRange_kHz.Span > maxRxRange.Span)
                                    {
                                        index = i;
                                        maxRxRange = new Range(validSweeps[i].RxRange_kHz);
                                    }
                                }

                                sweeps.Add(validSweeps[index]);
                            }
                        }

                        // Tx2-swept IM sweep, built only when Tx2 moves and Tx1's start is not
                        // above Tx2's end.
                        if ((m.Tx1SweepRange_kHz.Start <= m.Tx2SweepRange_kHz.End && tx2RangeIsMoving))
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx2, m.TxSweepStep_kHz.Value);
                            List<Range> frontEndTx2Ranges = [];
                            List<double> frontEndTx1Frequencies_kHz = []; // 2 Values used to define PimSweep
                            List<PimSweep> validSweeps = [];
                            // Mirrors the Tx1 case. Tx2 ranges are the band overlaps of the Tx2
                            // sweep range, and the fixed Tx1 candidates are the sweep's start and
                            // end, or the band's own Tx1 start and end when those fall inside the
                            // sweep.
                            foreach (KeyValuePair<string, FrontEndConfiguration.TxBand> txBand in txBands)
                            {
                                if (!txBand.Value.Ports.Contains(txPort))
                                {
                                    continue;
                                }
                                Range frontEndTx2Range = txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Intersect(m.Tx2SweepRange_kHz);
                                if (!frontEndTx2Range.IsEmpty && !frontEndTx2Ranges.Contains(frontEndTx2Range))
                                {
                                    frontEndTx2Ranges.Add(frontEndTx2Range);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(m.Tx1SweepRange_kHz.Start) && !(frontEndTx1Frequencies_kHz.Contains(m.Tx1SweepRange_kHz.Start)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(m.Tx1SweepRange_kHz.Start);
                                }
                                else if (m.Tx1SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start) && !(frontEndTx1Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(m.Tx1SweepRange_kHz.End) && !(frontEndTx1Frequencies_kHz.Contains(m.Tx1SweepRange_kHz.End)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(m.Tx1SweepRange_kHz.End);
                                }
                                else if (m.Tx1SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End) && !(frontEndTx1Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End);
                                }
                            }

                            foreach (Range tx2Range in frontEndTx2Ranges)
                            {
                                foreach (double tx1Frequency_kHz in frontEndTx1Frequencies_kHz)
                                {
                                    if (tx1Frequency_kHz > tx2Range.End)
                                    {
                                        continue;
                                    }
                                    // Each Tx2 range is paired with each Tx1 candidate not above
                                    // its end, and the span starts at the larger of the two. For
                                    // example, the range 300..400 with candidate 320 gives
                                    // 320..400, with 280 it gives 300..400, and 450 is skipped.
                                    Range rxRange = new(Math.Max(tx2Range.Start, tx1Frequency_kHz), tx2Range.End);
                                    try
                                    {
                                        if (PimSweep.CheckSweepIsValid(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch), m_transceiver.Configuration.Synth.FrequencyResolution_kHz, tx1Frequency_kHz, rxRange, rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz))
                                        {
                                            PimSweep sweep = new(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                    tx1Frequency_kHz,
                                                    rxRange,
                                                    rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz);
                                            sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                            // A single-point sweep is always rejected here, since
                                            // this branch requires Tx2 to move.
                                            if (sweep.PointCount > 1)
                                            {
                                                validSweeps.Add(sweep);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }
                                }
                            }

                            if (validSweeps.Count > 0) // There may be some sweeps with spans less than 1. Pick on with largest span
                            {
                                Range maxRxRange = new();
                                int index = 0;
                                for (int i = 0; i < validSweeps.Count; i++)
                                {
                                    if (maxRxRange.IsEmpty || validSweeps[i].RxRange_kHz.Span > maxRxRange.Span)
                                    {
                                        index = i;
                                        maxRxRange = new Range(validSweeps[i].RxRange_kHz);
                                    }
                                }

                                sweeps.Add(validSweeps[index]);
                            }
                        }
                    }
                    else if (p.Type == ProductType.F1H)
                    {
                        // F1H sweeps Tx1 across its whole sweep range with Tx2 held at its sweep
                        // end, and F2H below sweeps Tx2 with Tx1 held at its start. Neither clips
                        // its range to the transmit bands, and an exception skips that receive
                        // band.
                        try
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx1, m.TxSweepStep_kHz.Value);
                            if (PimSweep.CheckSweepIsValid(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                m.Tx2SweepRange_kHz.End, m.Tx1SweepRange_kHz,
                                rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz))
                            {
                                PimSweep sweep = new(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                    m.Tx2SweepRange_kHz.End, m.Tx1SweepRange_kHz, rxFrequencyStep_kHz,
                                    kvp.Value.FrequencyRange_kHz);
                                sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                Console.WriteLine($"F1H PimSweep: {sweep}");

                                if (sweep.PointCount > 1)
                                {
                                    sweeps.Add(sweep);
                                }
                            }

                            continue;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                    else if (p.Type == ProductType.F2H)
                    {
                        try
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx2, m.TxSweepStep_kHz.Value);
                            if (PimSweep.CheckSweepIsValid(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                m.Tx1SweepRange_kHz.Start, m.Tx2SweepRange_kHz,
                                rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz))
                            {
                                PimSweep sweep = new(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                    m.Tx1SweepRange_kHz.Start, m.Tx2SweepRange_kHz, rxFrequencyStep_kHz,
                                    kvp.Value.FrequencyRange_kHz);
                                sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                Console.WriteLine($"F2H PimSweep: {sweep}");

                                if (sweep.PointCount > 1)
                                {
                                    sweeps.Add(sweep);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
            }

            // Fails when no product and band combination produced a sweep.
            if (sweeps.Count == 0)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "No valid sweeps were generated. Please select a new sweep range, frequency step size or other IM Products";
                return result;
            }

            // All built sweeps must share one Tx1 port and one receive port. Sweeps drawn from
            // receive bands with different ports fail here.
            txPort = sweeps[0].Measurement.Tx1Port;
            foreach (PimSweep sweep in sweeps)
            {
                Console.WriteLine($"Sweep configured: {sweep}");
                if (sweep.Measurement.Tx1Port != txPort)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one transmit port can be used at a time. Please ensure all transmit bands are set to the same port";
                    return result;
                }
            }

            rxPort = sweeps[0].Measurement.RxPort;
            foreach (PimSweep sweep in sweeps)
            {
                if (sweep.Measurement.RxPort != rxPort)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
                    return result;
                }
            }

            return result;
        }

        protected override async Task<ModeConfigurationResult> Configure(bool startSweeping)
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(() => Configure(startSweeping));
            }

            // Builds m_sweeps from the engineering State or from ProductionState, then sets target
            // powers, cycles the tones when needed, switches ports, parks frequencies and
            // publishes fresh metadata. Every return stores its result in ConfigurationStatus, so
            // StartSweeping and Trigger always see the latest outcome.
            ModeConfigurationResult configurationResult = new();
            MeasurementData data = new(true);

            BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
            FrontPort txPort;
            FrontPort rxPort;
            List<PimSweep> sweeps = [];

            // Stops any running sweep before reconfiguring. In engineering single-trigger mode the
            // tones are also turned off.
            StopSweeping(false);
            if (m_instrument.Use == Use.Engineering && state.TriggerMode == TriggerMode.Single)
            {
                await SetTonesOn(false);
            }

            BpimState.TxState tx1 = state.Tx[TransmitterID.Tx1];
            BpimState.TxState tx2 = state.Tx[TransmitterID.Tx2];
            // First() on either port map throws when none is set. rxPort is later overwritten per
            // receive band.
            txPort = state.TxPorts.Values.First();
            rxPort = state.RxPorts.Values.First();

            Dictionary<string, FrontEndConfiguration.TxBand> txBands = m_instrument.Bpim.FrontEnd.Configuration.TxBands;
            List<FrontPort> frontEndTxPorts = [];
            // Collects the distinct ports of transmit bands that overlap either tone's sweep
            // range, looking each one up in state.TxPorts by band key. More than one such port
            // fails the configuration.
            foreach (var txBand in txBands)
            {
                Range rangeTx1 = txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Intersect(tx1.SweepRange_kHz);
                Range rangeTx2 = txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Intersect(tx2.SweepRange_kHz);
                if (!rangeTx1.IsEmpty || !rangeTx2.IsEmpty)
                {
                    foreach (var kvp in state.TxPorts)
                    {
                        if (txBand.Key == kvp.Key)
                        {
                            if (!frontEndTxPorts.Contains(kvp.Value))
                            {
                                frontEndTxPorts.Add(kvp.Value);
                            }
                        }
                    }
                }
            }

            if (frontEndTxPorts.Count > 1)
            {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // A missing cable loss for the transmit port is written into the state as 0 dB, so the
            // stored state itself changes.
            if (!state.TestPortCableLosses_dB.ContainsKey(txPort))
            {
                state.TestPortCableLosses_dB[txPort] = 0;
            }

            // Power limits come from the first instrument band. Each tone's setpoint plus cable
            // loss must fall in its own range.
            KeyValuePair<string, BandData> band = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
            if (band.Value.Stimulus.Tx[nameof(TransmitterID.Tx1)].PowerRange_dBm.Contains(tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort])
            && band.Value.Stimulus.Tx[nameof(TransmitterID.Tx2)].PowerRange_dBm.Contains(tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort]))
            {
                // Power is in valid range. Do nothing
            }
            else
            {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage = string.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm",
                    tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm ? tx1.PowerSetpoint_dBm : tx2.PowerSetpoint_dBm,
                    state.TestPortCableLosses_dB[txPort], band.Value.Stimulus.Tx[nameof(TransmitterID.Tx1)].PowerRange_dBm);
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // The required bias mode is the first calibration bias mode, in enumeration order,
            // that is greater than the tone's power plus cable loss. If none is, the current mode
            // stays. For example, modes 40 and 46 with a 43 dBm setpoint and 0.5 dB of loss give
            // 46, because 43.5 is not below 40.
            double tx1Power_dBm = tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort];
            int tx1RequiredBiasMode = m_transceiver.Tx[TransmitterID.Tx1].BiasMode;

            foreach (int biasMode in m_transceiver.Tx[TransmitterID.Tx1].CalibrationBiasModes)
            {
                if (tx1Power_dBm < biasMode)
                {
                    tx1RequiredBiasMode = biasMode;
                    break;
                }
            }

            double tx2Power_dBm = tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort];
            int tx2RequiredBiasMode = m_transceiver.Tx[TransmitterID.Tx2].BiasMode;

            foreach (int biasMode in m_transceiver.Tx[TransmitterID.Tx2].CalibrationBiasModes)
            {
                if (tx2Power_dBm < biasMode)
                {
                    tx2RequiredBiasMode = biasMode;
                    break;
                }
            }

            // A bias change or a different Bpim transmit port turns the tones off during
            // reconfiguration. Their on-states are captured first so they can be restored after
            // the ports are set.
            bool biasChangeRequired = tx1RequiredBiasMode != m_transceiver.Tx[TransmitterID.Tx1].BiasMode || tx2RequiredBiasMode != m_transceiver.Tx[TransmitterID.Tx2].BiasMode;
            bool txPortSwitchRequired = m_instrument.Bpim.TxPort != txPort;

            bool tx1On = m_transceiver.Tx[TransmitterID.Tx1].On;
            bool tx2On = m_transceiver.Tx[TransmitterID.Tx2].On;
            if (biasChangeRequired || txPortSwitchRequired)
            {
                await SetTonesOn(false);
            }

            // Target power is set from the setpoint and cable loss even when the tones stay on.
            m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(tx1.PowerSetpoint_dBm, state.TestPortCableLosses_dB[txPort]);
            m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(tx2.PowerSetpoint_dBm, state.TestPortCableLosses_dB[txPort]);
            bool tx1RangeIsMoving = tx1.SweepRange_kHz.Start != tx1.SweepRange_kHz.End;
            bool tx2RangeIsMoving = tx2.SweepRange_kHz.Start != tx2.SweepRange_kHz.End;
            bool areBothFixed = (tx1.SweepRange_kHz.Start == tx1.SweepRange_kHz.End) && (tx2.SweepRange_kHz.Start == tx2.SweepRange_kHz.End);

            // Runs the same per-product, per-receive-band sweep building as ValidateConfiguration,
            // reading the state's tone settings and its step.
            foreach (Product p in state.Products)
            {
                if (p == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, FrontEndConfiguration.RxBand> kvp in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
                {
                    if (!state.RxPorts.TryGetValue(kvp.Key, out rxPort) || !kvp.Value.Ports.Contains(rxPort))
                    {
                        continue;
                    }

                    if (p.Type == ProductType.IM)
                    {
                        if (tx2.SweepRange_kHz.End >= tx1.SweepRange_kHz.Start && (
                            tx1RangeIsMoving || areBothFixed))
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx1, state.TxSweepStep_kHz);
                            List<Range> frontEndTx1Ranges = [];
                            List<double> frontEndTx2Frequencies_kHz = []; // 2 Values used to define PimSweep
                            List<PimSweep> validSweeps = [];
                            foreach (KeyValuePair<string, FrontEndConfiguration.TxBand> txBand in txBands)
                            {
                                if (!txBand.Value.Ports.Contains(txPort))
                                {
                                    continue;
                                }
                                Range frontEndTx1Range = txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Intersect(tx1.SweepRange_kHz);
                                if (!frontEndTx1Range.IsEmpty && !frontEndTx1Ranges.Contains(frontEndTx1Range))
                                {
                                    frontEndTx1Ranges.Add(frontEndTx1Range);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.SweepRange_kHz.End) && !(frontEndTx2Frequencies_kHz.Contains(tx2.SweepRange_kHz.End)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(tx2.SweepRange_kHz.End);
                                }
                                else if (tx2.SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End) && !(frontEndTx2Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].End);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.SweepRange_kHz.Start) && !(frontEndTx2Frequencies_kHz.Contains(tx2.SweepRange_kHz.Start)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(tx2.SweepRange_kHz.Start);
                                }
                                else if (tx2.SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start) && !(frontEndTx2Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start)))
                                {
                                    frontEndTx2Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Start);
                                }
                            }

                            foreach (Range tx1Range in frontEndTx1Ranges)
                            {
                                foreach (double tx2Frequency_kHz in frontEndTx2Frequencies_kHz)
                                {
                                    if (tx2Frequency_kHz < tx1Range.Start)
                                    {
                                        continue;
                                    }

                                    Range rxRange = new(tx1Range.Start, Math.Min(tx1Range.End, tx2Frequency_kHz));
                                    try
                                    {
                                        if (PimSweep.CheckSweepIsValid(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch), m_transceiver.Configuration.Synth.FrequencyResolution_kHz, tx2Frequency_kHz, rxRange, rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz))
                                        {
                                            PimSweep sweep = new(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                    tx2Frequency_kHz,
                                                    rxRange,
                                                    rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz);
                                            sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);

                                            if (sweep.PointCount > 1 || areBothFixed)
                                            {
                                                validSweeps.Add(sweep);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }
                                }
                            }

                            if (validSweeps.Count > 0) // There may be some sweeps with spans less than 1. Pick on with largest span
                            {
                                Range maxRxRange = new();
                                int index = 0;
                                for (int i = 0; i < validSweeps.Count; i++)
                                {
                                    if (maxRxRange.IsEmpty || validSweeps[i].RxRange_kHz.Span > maxRxRange.Span)
                                    {
                                        index = i;
                                        maxRxRange = new Range(validSweeps[i].RxRange_kHz);
                                    }
                                }

                                sweeps.Add(validSweeps[index]);
                            }
                        }

                        if ((tx1.SweepRange_kHz.Start <= tx2.SweepRange_kHz.End && tx2RangeIsMoving))
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx2, state.TxSweepStep_kHz);
                            List<Range> frontEndTx2Ranges = [];
                            List<double> frontEndTx1Frequencies_kHz = []; // 2 Values used to define PimSweep
                            List<PimSweep> validSweeps = [];
                            foreach (KeyValuePair<string, FrontEndConfiguration.TxBand> txBand in txBands)
                            {
                                if (!txBand.Value.Ports.Contains(txPort))
                                {
                                    continue;
                                }
                                Range frontEndTx2Range = txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Intersect(tx2.SweepRange_kHz);
                                if (!frontEndTx2Range.IsEmpty && !frontEndTx2Ranges.Contains(frontEndTx2Range))
                                {
                                    frontEndTx2Ranges.Add(frontEndTx2Range);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.SweepRange_kHz.Start) && !(frontEndTx1Frequencies_kHz.Contains(tx1.SweepRange_kHz.Start)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(tx1.SweepRange_kHz.Start);
                                }
                                else if (tx1.SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start) && !(frontEndTx1Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start);
                                }

                                if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.SweepRange_kHz.End) && !(frontEndTx1Frequencies_kHz.Contains(tx1.SweepRange_kHz.End)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(tx1.SweepRange_kHz.End);
                                }
                                else if (tx1.SweepRange_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End) && !(frontEndTx1Frequencies_kHz.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End)))
                                {
                                    frontEndTx1Frequencies_kHz.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].End);
                                }
                            }

                            foreach (Range tx2Range in frontEndTx2Ranges)
                            {
                                foreach (double tx1Frequency_kHz in frontEndTx1Frequencies_kHz)
                                {
                                    if (tx1Frequency_kHz > tx2Range.End)
                                    {
                                        continue;
                                    }
                                    Range rxRange = new(Math.Max(tx2Range.Start, tx1Frequency_kHz), tx2Range.End);
                                    try
                                    {
                                        if (PimSweep.CheckSweepIsValid(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch), m_transceiver.Configuration.Synth.FrequencyResolution_kHz, tx1Frequency_kHz, rxRange, rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz))
                                        {
                                            PimSweep sweep = new(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                    tx1Frequency_kHz,
                                                    rxRange,
                                                    rxFrequencyStep_kHz, kvp.Value.FrequencyRange_kHz);
                                            sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                            if (sweep.PointCount > 1)
                                            {
                                                validSweeps.Add(sweep);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }
                                }
                            }

                            if (validSweeps.Count > 0) // There may be some sweeps with spans less than 1. Pick on with largest span
                            {
                                Range maxRxRange = new();
                                int index = 0;
                                for (int i = 0; i < validSweeps.Count; i++)
                                {
                                    if (maxRxRange.IsEmpty || validSweeps[i].RxRange_kHz.Span > maxRxRange.Span)
                                    {
                                        index = i;
                                        maxRxRange = new Range(validSweeps[i].RxRange_kHz);
                                    }
                                }

                                sweeps.Add(validSweeps[index]);
                            }
                        }
                    }
                    else if (p.Type == ProductType.F1H)
                    {
                        try
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx1, state.TxSweepStep_kHz);
                            if (PimSweep.CheckSweepIsValid(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                tx2.SweepRange_kHz.End, tx1.SweepRange_kHz, rxFrequencyStep_kHz,
                                kvp.Value.FrequencyRange_kHz))
                            {
                                PimSweep sweep = new(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                    tx2.SweepRange_kHz.End, tx1.SweepRange_kHz, rxFrequencyStep_kHz,
                                    kvp.Value.FrequencyRange_kHz);
                                sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                Console.WriteLine($"F1H PimSweep: {sweep}");

                                if (sweep.PointCount > 1)
                                {
                                    sweeps.Add(sweep);
                                }
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            // F1H and F2H build errors are written only to the console, and that
                            // band is skipped.
                            Console.WriteLine($"Error creating F1H PimSweep: {ex}");
                            continue;
                        }
                    }
                    else if (p.Type == ProductType.F2H)
                    {
                        try
                        {
                            double rxFrequencyStep_kHz = p.GetRxFrequencyStep_kHz(TransmitterID.Tx2, state.TxSweepStep_kHz);
                            if (PimSweep.CheckSweepIsValid(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                tx1.SweepRange_kHz.Start, tx2.SweepRange_kHz, rxFrequencyStep_kHz,
                                kvp.Value.FrequencyRange_kHz))
                            {
                                PimSweep sweep = new(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, kvp.Value.Switch),
                                    m_transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                    tx1.SweepRange_kHz.Start, tx2.SweepRange_kHz, rxFrequencyStep_kHz,
                                    kvp.Value.FrequencyRange_kHz);
                                sweep.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                Console.WriteLine($"F2H PimSweep: {sweep}");

                                if (sweep.PointCount > 1)
                                {
                                    sweeps.Add(sweep);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error creating F2H PimSweep: {ex}");
                        }
                    }
                }
            }

            // m_sweeps is replaced before the checks below, so a failed configuration leaves the
            // newly built list in place.
            m_sweeps = sweeps;

            if (sweeps.Count == 0)
            {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage = "No valid sweeps were generated. Please select a new sweep range, frequency step size or other IM Products";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // All sweeps must share the Tx1 port and the receive port of the first one, because
            // SetPorts below uses only sweep 0.
            txPort = m_sweeps[0].Measurement.Tx1Port;
            foreach (PimSweep sweep in m_sweeps)
            {
                Console.WriteLine($"Sweep configured: {sweep}");
                if (sweep.Measurement.Tx1Port != txPort)
                {
                    configurationResult.Configured = false;
                    configurationResult.ConfigurationErrorMessage = "Only one transmit port can be used at a time. Please ensure all transmit bands are set to the same port";
                    ConfigurationStatus = configurationResult;
                    return configurationResult;
                }
            }

            rxPort = m_sweeps[0].Measurement.RxPort;
            foreach (PimSweep sweep in m_sweeps)
            {
                if (sweep.Measurement.RxPort != rxPort)
                {
                    configurationResult.Configured = false;
                    configurationResult.ConfigurationErrorMessage = "Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
                    ConfigurationStatus = configurationResult;
                    return configurationResult;
                }
            }

            // The receive cable loss defaults to 0 dB for the chosen port, and that value is
            // passed to the transceiver.
            if (!state.TestPortCableLosses_dB.ContainsKey(rxPort))
            {
                state.TestPortCableLosses_dB[rxPort] = 0.0;
            }

            m_transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rxPort];

            // ConfigurationStatus becomes configured here, before the spur scan and the port
            // switch, so StartSweeping called later in this method sees a configured mode.
            configurationResult.Configured = true;
            ConfigurationStatus = configurationResult;

            // For each sweep, x steps through Range_kHz from its start, or from its end when
            // Step_kHz is negative. Each point whose tone pair and x the transceiver reports as a
            // spur is counted. The metadata then advertises PointCount minus that count, so 51
            // points with 3 spurs advertise 48.
            for (int i = 0; i < m_sweeps.Count; i++)
            {
                Product product = m_sweeps[i].Measurement.Product;
                int spurPointCount = 0;
                double x = m_sweeps[i].Step_kHz > 0 ? m_sweeps[i].Range_kHz.Start : m_sweeps[i].Range_kHz.End;
                for (int j = 0; j < m_sweeps[i].PointCount; j++)
                {
                    double sweptFreq = m_sweeps[i].Measurement.Product.GetTxSweptFrequency_kHz(m_sweeps[i].TxSweepID, m_sweeps[i].TxFixed_kHz, x);
                    if (m_transceiver.IsSpurGenerated(m_sweeps[i].TxSweepID == TransmitterID.Tx1 ? sweptFreq : m_sweeps[i].TxFixed_kHz, m_sweeps[i].TxSweepID == TransmitterID.Tx2 ? sweptFreq : m_sweeps[i].TxFixed_kHz, x))
                    {
                        spurPointCount++;
                    }

                    x += m_sweeps[i].Step_kHz;
                }

                int pointCount = m_sweeps[i].PointCount - spurPointCount;
                // A sweep left with no points is only logged. It stays in m_sweeps and still runs.
                if (pointCount < 1)
                {
                    m_instrument.InstrumentLogger?.LogWarning($"Invalid sweep - {m_sweeps[i]}. No points generated after spur avoidance");
                }

                // Metadata is keyed by sweep index to match the Points keys in results, and each
                // product's peak slot is cleared.
                data.Metadata[i] = new MeasurementMetadata(MeasurementType.PIM, product, pointCount, false, m_sweeps[i].RxRange_kHz, m_sweeps[i].TxSweepID, m_sweeps[i].TxStep_kHz);

                data.Peak[product] = null;
            }

            // Switches are set from sweep 0. Its Tx1 and receive ports were shown above to match
            // every sweep.
            m_instrument.Bpim.SetPorts(m_sweeps[0].Measurement.Tx1Port, m_sweeps[0].Measurement.RxPort, m_sweeps[0].Measurement.RxSwitch);

            // The current frequencies are kept if an instrument band serving sweep 0's ports
            // contains them. Otherwise Tx1 is parked at its range start or fixed value, Tx2 at its
            // range end or fixed value, and the receiver at its range start, or its end for a
            // negative step.
            double rxFrequency_kHz = m_transceiver.ReceiverFrequency_kHz;
            double currentTx1Frequency_kHz = m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz;
            double currentTx2Frequency_kHz = m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz;
            bool isRxWithinRange = false;
            bool isTx1WithinRange = false;
            bool isTx2WithinRange = false;
            foreach (var instrumentBand in m_instrument.InstrumentConfiguration.Bands)
            {
                if (instrumentBand.Value.Stimulus.Ports != null && instrumentBand.Value.Stimulus.Ports.Contains(m_sweeps[0].Measurement.Tx1Port))
                {
                    if (instrumentBand.Value.Stimulus.Tx != null)
                    {
                        if (instrumentBand.Value.Stimulus.Tx[nameof(TransmitterID.Tx1)].FrequencyBand_kHz.Contains(currentTx1Frequency_kHz))
                            isTx1WithinRange = true;
                    }
                }

                if (instrumentBand.Value.Stimulus.Ports != null && instrumentBand.Value.Stimulus.Ports.Contains(m_sweeps[0].Measurement.Tx2Port))
                {
                    if (instrumentBand.Value.Stimulus.Tx != null)
                    {
                        if (instrumentBand.Value.Stimulus.Tx[nameof(TransmitterID.Tx2)].FrequencyBand_kHz.Contains(currentTx2Frequency_kHz))
                            isTx2WithinRange = true;
                    }
                }

                if (instrumentBand.Value.Response.Ports != null && instrumentBand.Value.Response.Ports.Contains(m_sweeps[0].Measurement.RxPort))
                {
                    if (instrumentBand.Value.Response.FrequencyRange_kHz != null && instrumentBand.Value.Response.FrequencyRange_kHz.Contains(rxFrequency_kHz))
                        isRxWithinRange = true;
                }
            }

            if (!isTx1WithinRange)
                m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = m_sweeps[0].TxSweepID == TransmitterID.Tx1 ? m_sweeps[0].TxRange_kHz.Start : m_sweeps[0].TxFixed_kHz;
            if (!isTx2WithinRange)
                m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = m_sweeps[0].TxSweepID == TransmitterID.Tx2 ? m_sweeps[0].TxRange_kHz.End : m_sweeps[0].TxFixed_kHz;
            if (!isRxWithinRange)
                m_transceiver.ReceiverFrequency_kHz = m_sweeps[0].Step_kHz > 0 ? m_sweeps[0].RxRange_kHz.Start : m_sweeps[0].RxRange_kHz.End;

            // The captured tone states are restored only when this call turned the tones off.
            if (biasChangeRequired || txPortSwitchRequired)
            {
                await m_instrument.SetTxOn(null, tx1On, tx2On);
            }

            // Configure(true) starts sweeping only for an unpaused engineering continuous run.
            if (startSweeping && !Paused && m_instrument.Use == Use.Engineering && state.TriggerMode == TriggerMode.Continuous)
            {
                await StartSweeping();
            }

            // Publishes the new metadata and the cleared peaks, whether or not sweeping was
            // started just above.
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
            return configurationResult;
        }

        public override Task<bool> StartDtpCalibration()
        {
            // Always refuses: it posts an error notification and returns false.
            m_instrument.NotificationManager.AddNotification(new Notification(
                NotificationType.Error, "DTP Calibration Failed", "Unable to perform DTP Calibration",
                "DTP Calibration cannot be performed while in Swept PIM Mode. Switch to RTF Mode first."));
            return Task.FromResult(false);
        }

        private async Task StartSweeping()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(StartSweeping);
                return;
            }

            // Checks run in this order: configured (which also notifies the user), both
            // transmitters neither Off nor Faulted, interlock door closed, sweeper idle. Each
            // failure only logs and returns, so callers cannot tell whether a sweep began.
            if (!ConfigurationStatus.Configured)
            {
                m_instrument.NotificationManager.AddNotification(new Notification(
                    NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", ConfigurationStatus.ConfigurationErrorMessage));
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured.");
                return;
            }

            if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Faulted
            || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Faulted)
            {
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.StartSweeping] Cannot start sweeping. Transmitters not ready");
                return;
            }

            if (m_instrument.InterlockDoorOpen)
            {
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.StartSweeping] Cannot start sweeping. Interlock door open");
                return;
            }

            if (m_transceiver.Sweeper.Running)
            {
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
                return;
            }

            try
            {
                BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
                // Without PeakHold every run starts with cleared peaks. With PeakHold, peaks carry
                // over from run to run.
                if (!state.PeakHold)
                {
                    await ResetPeaks();
                }

                // Every run restarts at sweep 0, point 0. Paused is cleared only once StartSweep
                // returns without throwing; errors go to SweepFailed.
                SweepProgress = 0;
                m_sweepIndex = 0;
                m_pointIndex = 0;

                m_instrument.InstrumentLogger?.LogInfo($"[PIMMode.StartSweeping] {m_sweepIndex} - {m_sweeps[m_sweepIndex]}");
                m_transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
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
            // Off-thread calls hand the stop to the instrument thread without waiting, so it may
            // happen after this method returns. checkAlarms is passed to the sweeper unchanged.
            m_transceiver.Sweeper.StopSweep(checkAlarms);
        }

        private async void OnTransceiverSweeperResult(object sender, SweepEventArgs e)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => OnTransceiverSweeperResult(sender, e));
                return;
            }

            // Steps, in order: reject results that are not PIM results, failed steps and receiver
            // or active-transmitter alarms, each through SweepFailed; skip results with no sweep
            // at m_sweepIndex or a stale sweep number; store the point unless it is a spur; then
            // handle the end of a sweep.
            if (e is not PimSweepEventArgs pimResult)
            {
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.OnSweepResult] PIM Sweep result is null");
                return;
            }

            if (pimResult.Exception != null)
            {
                await SweepFailed(pimResult.Exception);
                return;
            }

            if (m_instrument.HasRxErrors
                || (m_transceiver.Tx[TransmitterID.Tx1].On && m_instrument.HasTxErrors(TransmitterID.Tx1))
                || (m_transceiver.Tx[TransmitterID.Tx2].On && m_instrument.HasTxErrors(TransmitterID.Tx2)))
            {
                await SweepFailed(new Exception(Strings.T("AlarmsEncountered")));
                return;
            }

            // m_sweepIndex must be a valid index into m_sweeps, which can be empty after a
            // Configure that built nothing.
            if (m_sweeps.Count < m_sweepIndex + 1)
            {
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.OnSweepResult] PIM Sweep not configured");
                return;
            }

            try
            {
                // Progress is updated before the sweep-number check, so even a discarded result
                // moves SweepProgress.
                SweepProgress = pimResult.Progress;

                MeasurementData data = new(false);

                if (pimResult.SweepNumber != m_transceiver.Sweeper.SweepNumber)
                {
                    m_instrument.InstrumentLogger?.LogWarning($"[PIMMode.OnSweepResult] PIM Sweep result {pimResult.SweepNumber} does not match expected sweep number {m_transceiver.Sweeper.SweepNumber}");
                    return;
                }

                // A point where the transceiver reports a spur for this Tx1, Tx2 and receive
                // frequency set is not stored and does not advance m_pointIndex. This matches the
                // reduced point count that Configure put in the metadata.
                if (!m_transceiver.IsSpurGenerated(pimResult.TxFrequency_kHz[TransmitterID.Tx1], pimResult.TxFrequency_kHz[TransmitterID.Tx2], pimResult.RxFrequency_kHz))
                {
                    Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData> txData = [];

                    // Every transmitter ID needs a measured power in the result. A missing one
                    // throws, and the outer catch passes it to SweepFailed.
                    foreach (TransmitterID tx in Enum.GetValues(typeof(TransmitterID)))
                    {
                        if (pimResult.TxPower_dBm.ContainsKey(tx))
                        {
                            txData[tx] = new MeasurementPoint.MeasurementTxData(m_transceiver.Tx[tx].On, pimResult.TxFrequency_kHz[tx],
                                    pimResult.TxPower_dBm[tx],
                                    m_transceiver.Tx[tx].DutPowerSetpoint_dBm,
                                    m_transceiver.Tx[tx].Temperature_degC,
                                    m_transceiver.Tx[tx].PowerOk);
                        }
                        else
                        {
                            throw new InvalidOperationException($"Transmitter ({tx}) calibration data not available for {pimResult.TxFrequency_kHz[tx] / 1000.0}MHz");
                        }
                    }

                    // Receive power is rounded to 2 decimals. Each result is sent as a one-point
                    // segment at m_pointIndex, under the current sweep's index.
                    MeasurementPoint point = new(pimResult.RxFrequency_kHz, Math.Round(pimResult.RxPower_dBm, 2), txData);
                    data.Points.Add(m_sweepIndex, new Segment<MeasurementPoint>(point, m_pointIndex, 0));
                    m_pointIndex++;

                    // The point replaces the peak only if no peak is stored in m_data for its
                    // product or it beats the stored one. It always becomes the lead.
                    Product product = m_sweeps[m_sweepIndex].Measurement.Product;
                    if (m_data.Peak[product] == null || point.Y > m_data.Peak[product].Y)
                    {
                        data.Peak[product] = point;
                    }
                    data.Lead[product] = point;
                }
                else
                {
                    m_instrument.InstrumentLogger?.LogInfo($"[PIMMode.OnSweepResult] Spur Detected. Sweep number {pimResult.SweepNumber}. Progress {pimResult.Progress}");
                }

                // When a sweep ends and it is the last one, an engineering continuous run
                // publishes and restarts from sweep 0, an engineering single run marks the data
                // Finished and turns the tones off, and a production run only marks it Finished.
                // An earlier sweep publishes and starts the next one at point 0.
                if (pimResult.Finished)
                {
                    if (m_sweepIndex == m_sweeps.Count - 1)
                    {
                        if (m_instrument.Use == Use.Engineering)
                        {
                            if (m_instrument.State.TriggerMode == TriggerMode.Continuous)
                            {
                                OnMeasurement(new MeasurementEventArgs(ModeID, data, pimResult.SweepNumber, m_productionStepId));
                                await StartSweeping();
                                return;
                            }

                            data.Finished = true;
                            await SetTonesOn(false);
                        }
                        else
                        {
                            data.Finished = true;
                        }
                    }
                    else
                    {
                        OnMeasurement(new MeasurementEventArgs(ModeID, data, pimResult.SweepNumber, m_productionStepId));
                        m_sweepIndex++;
                        m_pointIndex = 0;

                        try
                        {
                            m_instrument.InstrumentLogger?.LogInfo($"[PIMMode.StartSweeping] {m_sweepIndex} - {m_sweeps[m_sweepIndex]}");
                            m_transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                        }
                        catch (Exception ex)
                        {
                            await SweepFailed(ex);
                        }

                        return;
                    }
                }

                // After the awaited tone change, the update, including a Finished one, is
                // published only while the sweeper still reports this result's sweep number.
                if (pimResult.SweepNumber == m_transceiver.Sweeper.SweepNumber)
                {
                    OnMeasurement(new MeasurementEventArgs(ModeID, data, pimResult.SweepNumber, m_productionStepId));
                }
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
                await RunOnInstrumentThread(() => SweepFailed(ex));
                return;
            }

            // Tones go off first. Each stage has its own catch, so a failure to turn them off
            // still lets the error be reported and the sweep be stopped.
            try
            {
                await SetTonesOn(false);
            }
            catch (Exception tonesOffException)
            {
                m_instrument.InstrumentLogger?.LogError("Sweep failed.", tonesOffException);
            }

            try
            {
                // Only production use publishes a Finished data set carrying the exception.
                // Engineering use gets only the notification.
                if (m_instrument.Use != Use.Engineering)
                {
                    MeasurementData data = new(false)
                    {
                        Finished = true
                    };
                    Console.WriteLine($"[PIMMode.SweepFailed] Calling OnMeasurement. " +
                        $"Sweep number - {m_transceiver.Sweeper.SweepNumber}");

                    OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId, ex));
                }

                if (m_instrument.InterlockDoorOpen)
                {
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning,
                        Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message"), ""));
                }

                // The inner exception's message, if there is one, becomes the notification detail.
                // The sweep is then stopped with alarm checking turned on.
                string message = ex.InnerException?.Message ?? "";
                m_instrument.InstrumentLogger?.LogWarning($"{ex}. {message}");
                m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error,
                            "Sweep Failed", ex.Message, message));
                StopSweeping(true);
            }
            catch (Exception reportException)
            {
                m_instrument.InstrumentLogger?.LogError("Sweep failed.", reportException);
            }
        }
    }
}
