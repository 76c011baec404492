/*
 * Runs one device's spectrometer sweep and feeds the results into the receive-port buffers that
 * attached traces read from. The constructor takes a snapshot of sweep settings from the first
 * trace. TryAttach accepts a further trace only when its type, instrument, group, port and
 * snapshot settings all match. StartAsync picks the IPIM or ICaa path by instrument type and sends
 * each partial result through Process, which merges points into the first port's buffered
 * TraceData and pushes it again. Once the try block is entered, Finish marks the sweep as ended
 * and raises the stopped event.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Sources
{
    public class SpectrometerSource : Source
    {
        // ===============================================================================================================
        #region Props

        private class Props
        {
            public bool TimeMode { get; set; }
            public Platform.Range Range_kHz { get; set; }
            public int NumPoints { get; set; }
            public PreampMode PreampMode { get; set; }
            public List<PowerMeasurementModel> PowerMeasurements { get; set; }

            //PIM spectrometer
            public string RxBand { get; set; }
            public double RxSweepStep_kHz { get; set; }
            public int Duration_ms { get; set; }

            public Props(TraceModel trace)
            {
                TimeMode = trace.TimeMode;
                // In time mode the range collapses to its start frequency and NumPoints to 1, so
                // 1000–2000 kHz becomes 1000–1000 kHz; two time-mode traces then match on range
                // whenever their starts agree.
                Range_kHz = trace.TimeMode ? new Platform.Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : new Platform.Range(trace.Range_kHz);
                NumPoints = trace.TimeMode ? 1 : trace.NumPoints;
                PreampMode = trace.PreampMode;
                // Zero means no time limit; any positive value makes StartAsync sweep continuously
                // and lets Process schedule a cancellation.
                Duration_ms = trace.UseDuration ? trace.Duration_ms : 0;
                // The new list holds the trace's current entries, so later adds or removes on the
                // trace's list do not change this snapshot.
                PowerMeasurements = new List<PowerMeasurementModel>(trace.PowerMeasurements);

                RxBand = trace.RxBand;
                RxSweepStep_kHz = trace.RxSweepStep_kHz;
            }
        }

        #endregion Props



        // ===============================================================================================================

        #region Vars

        private Props m_props;
        /// <summary>
        /// Created anew by each StartAsync run and linked with the caller's token; Process uses it
        /// to stop a timed run.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Makes sure CancelAfter is armed only once per run, at the first result that has points,
        /// so the duration counts from the first data rather than from the start call.
        /// </summary>
        private bool m_cancellationScheduled;

        #endregion Vars



        // ===============================================================================================================

        #region Constructors

        public SpectrometerSource(TraceModel trace) : base(trace)
        {
            //Set properties from one of the traces attaching to this source
            m_props = new Props(trace);
        }

        #endregion Constructors



        // ===============================================================================================================

        #region Methods

        public override bool TryAttach(TraceModel trace)
        {
            //Check if null
            if (trace == null)
            {
                LogVerbose($"[{GetType().Name}] TryAttach failed - trace is null");
                return false;
            }
            // The description grows with the first failing check and is logged once, or once with
            // SUCCESS.
            String description = $"[{GetType().Name}] TryAttach " + (trace.Port1?.Name ?? "NO PORT");

            //Check if source supports spectrometer
            if (new[] { MeasurementType.Spectrum }.Contains(trace.Type) == false)
            {
                // Only Spectrum traces can attach to this source.
                description += " FAILURE! Source does not support trace measurement type (" + trace.Type.ToString() + ").";
                LogVerbose(description);
                return false;
            }

            //Check if device matches
            if (trace.InstrumentType1 != InstrumentType1)
            {
                description += $" FAILURE! Trace device type ({trace.InstrumentType1}) does not match source device type ({InstrumentType1}).";
                LogVerbose(description);
                return false;
            }

            //Check if group matches
            if (trace.Group != Group)
            {
                description += $" FAILURE! Trace group ({trace.Group}) does not match source group ({Group}).";
                LogVerbose(description);
                return false;
            }

            //Check if port is in list of ports from original source (only investigate if below the capability)
            if (trace.Port1 == null || RxPorts.TryGetValue(trace.Port1, out RxPort rxPort) == false)
            {
                // A null port fails before the lookup; a successful lookup also gives the RxPort
                // whose buffer the trace will use.
                description +=
                    $" FAILURE! Trace port ({trace.Port1?.Name ?? "NONE"}) not found in initial source ports ({string.Join(",", RxPorts.Select(p => p.Key.Name))}).";
                LogVerbose(description);
                return false;
            }

            //Check if spectrometer properties match
            Props traceProps = new Props(trace);

            // Power measurements need equal counts, and every range of this source must appear
            // somewhere in the trace's list; order is ignored.
            if (m_props.TimeMode == traceProps.TimeMode &&
                m_props.RxBand == traceProps.RxBand &&
                m_props.Range_kHz.Equals(traceProps.Range_kHz) &&
                m_props.RxSweepStep_kHz == traceProps.RxSweepStep_kHz &&
                m_props.NumPoints == traceProps.NumPoints &&
                m_props.PreampMode == traceProps.PreampMode &&
                m_props.Duration_ms == traceProps.Duration_ms &&
                m_props.PowerMeasurements.Count == traceProps.PowerMeasurements.Count &&
                m_props.PowerMeasurements.All(p =>
                    traceProps.PowerMeasurements.Any(p2 => p2.Range_kHz.Equals(p.Range_kHz))))
            {
                //Attach trace to source
                trace.Attach(this, rxPort.Buffer);

                //Log
                description += " SUCCESS!";
                LogVerbose(description);

                // Sets the port's Attached flag and returns true in one statement.
                return rxPort.Attached = true;
            }
            else
            {
                description += " FAILURE! Initial source trace properties do not match attaching trace properties.";
                LogVerbose(description);
                return false;
            }
        }

        /// <summary>
        /// Checks one port's device in order: it must exist, match the given instrument type and
        /// list Spectrum support; each failure is logged with its reason.
        /// </summary>
        private bool DeviceCanStart(KeyValuePair<PortModel, RxPort> p, InstrumentType? instrumentType)
        {
            var port = p.Key;
            LogVerbose($"[{GetType().Name}] Checking if {port.Name} device can start...");
            string msg = $"[{GetType().Name}] {port.Name} device ";
            if (port.Device == null)
            {
                msg += "CANNOT start! No device found.";
                LogVerbose(msg);
                return false;
            }
            if (port.Device?.InstrumentType != instrumentType)
            {
                msg += $"CANNOT start! Instrument type ({port.Device?.InstrumentType}) does not match source instrument type ({instrumentType}).";
                LogVerbose(msg);
                return false;
            }
            if (!port.Device.SupportedMeasurementTypes.Contains(MeasurementType.Spectrum))
            {
                msg += $"CANNOT start! Instrument type ({port.Device?.InstrumentType}) does not support spectrum mode.";
                LogVerbose(msg);
                return false;
            }
            msg += $"CAN start!";
            LogVerbose(msg);
            return true;
        }

        public override bool CanStart
        {
            get
            {
                // True if any single port passes, even though StartAsync only ever uses the first
                // port's device.
                return RxPorts.Any(p => DeviceCanStart(p, InstrumentType1));
            }
        }

        public override async Task StartAsync(bool checkRl, bool continuous, CancellationToken cancellationToken)
        {
            // With no device or no spectrum support it returns before the try block, so Finish is
            // not called and no stopped event fires.
            DeviceModel device = RxPorts.First().Key.Device;
            if (device == null ||
                !device.SupportedMeasurementTypes.Contains(MeasurementType.Spectrum))
            {
                //Don't support spectrometer
                return;
            }
            try
            {
                m_cts = new CancellationTokenSource();
                m_cancellationScheduled = false;

                // Time mode and timed runs force continuous sweeping; a timed run then ends
                // through the cancellation that Process schedules.
                continuous = continuous || m_props.TimeMode || m_props.Duration_ms > 0;

                //Clear  buffers
                if (m_props.TimeMode)
                {
                    foreach (var p in RxPorts)
                    {
                        // Pushing null resets each buffer, so Process and Finish build a new
                        // TraceData instead of adding to the previous run's points.
                        p.Value.Buffer.OnNext(null);
                    }
                }

                // The linked source cancels when either the duration cut-off or the caller's token
                // fires, and disposing it releases the link.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cancellationToken))
                {
                    switch (device.InstrumentType)
                    {
                        // IPA devices sweep by band and step size; range, point count, preamp mode
                        // and power measurements are not passed on this path.
                        case InstrumentType.IPA:
                            AppResources.Sentry.TrackEvent("Source.Spectrometer.PIM");
                            IPIM ipa = device as IPIM;
                            // Do runs Process for each partial result; DefaultIfEmpty lets the
                            // await complete when the sweep yields nothing, since awaiting an
                            // empty observable throws.
                            await ipa.SpectrometerSweep(continuous,
                                m_props.RxBand,
                                m_props.RxSweepStep_kHz,
                                cts.Token)
                                .Do(result => Process(continuous, result))
                                .DefaultIfEmpty(null);
                            break;

                        default:
                            AppResources.Sentry.TrackEvent("Source.Spectrometer.IVA");
                            // Any instrument type other than IPA takes this path, passing range,
                            // point count, preamp mode and each power measurement's Measurement
                            // value.
                            ICaa iva = device as ICaa;
                            await iva.SpectrometerSweep(continuous,
                                m_props.Range_kHz,
                                m_props.NumPoints,
                                m_props.PreampMode,
                                m_props.PowerMeasurements.Select(p => p.Measurement).ToList(),
                                null,
                                false,
                                false,
                                cts.Token)
                                .Do(result => Process(continuous, result))
                                .DefaultIfEmpty(null);
                            break;
                    }
                }
            }
            finally
            {
                // Runs after completion, cancellation or an exception, so subscribers still see
                // the end of the sweep and the stopped event.
                Finish();
            }
        }

        /// <summary>
        /// Merges one IPIM partial result into the first port's buffered TraceData, using a kHz x
        /// axis, and publishes it again.
        /// </summary>
        private void Process(bool continuous, PIMSpectrometerResult result)
        {
            //Reset cancellation
            if (m_props.Duration_ms > 0 && m_cancellationScheduled == false && result.Points.Count > 0)
            {
                // The timer starts at the first non-empty result; for example, Duration_ms 5000
                // stops the sweep about 5 s after the first points arrive.
                m_cts.CancelAfter(m_props.Duration_ms);
                m_cancellationScheduled = true;
            }

            //Send progress event
            if (result.Points.Count > 0)
            {
                // Progress uses the last point key, measured against the result's sweep range.
                ProgressEventArgs progressArgs = new ProgressEventArgs(result.Points.Keys.Last(),
                    result.SweepRange_kHz.Start,
                    result.SweepRange_kHz.End,
                    string.Empty);
                FireProgress(progressArgs);
            }

            //Convert to sweep
            TraceData sweep = RxPorts.First().Value.Buffer.Value;
            if (sweep == null)
            {
                sweep = new TraceData(MeasurementType.Spectrum, Gardezo.Platform.Units.Unit.kHz, Gardezo.Platform.Units.Unit.dBm,
                    new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), false,
                    false);
            }
            else
            {
                // NewPoints holds only this result's points, while Points keeps growing across
                // results in the same run.
                sweep.NewPoints.Clear();
            }
            foreach (var kv in result.Points)
            {
                // Each value becomes the real part of a complex number with a zero imaginary part;
                // an existing key is overwritten, so repeated sweeps replace values in place.
                sweep.Points[kv.Key] = new ComplexNumber(kv.Value, 0);
                sweep.NewPoints[kv.Key] = new ComplexNumber(kv.Value, 0);
            }
            sweep.EndOfSweep = result.Complete;
            // CompleteSweep is also true for a partial result whenever SweepIteration is non-zero.
            sweep.CompleteSweep = result.Complete || result.SweepIteration != 0;

            //Push result
            RxPorts.First().Value.Buffer.OnNext(sweep);
        }

        /// <summary>
        /// Follows the IPIM overload but adds time-mode keys and bandwidth fields.
        /// </summary>
        private void Process(bool continuous, CaaSpectrometerResult result)
        {
            //Reset cancellation
            if (m_props.Duration_ms > 0 && m_cancellationScheduled == false && result.Points.Count > 0)
            {
                m_cts.CancelAfter(m_props.Duration_ms);
                m_cancellationScheduled = true;
            }

            //Send progress event
            if (result.Points.Count > 0)
            {
                ProgressEventArgs progressArgs = new ProgressEventArgs(result.Points.Keys.Last(),
                    result.SweepRange_kHz.Start,
                    result.SweepRange_kHz.End,
                    string.Empty);
                FireProgress(progressArgs);
            }

            //Convert to sweep
            TraceData sweep = RxPorts.First().Value.Buffer.Value;
            if (sweep == null)
            {
                // In time mode the x unit is seconds instead of kHz.
                sweep = new TraceData(MeasurementType.Spectrum, m_props.TimeMode ? Gardezo.Platform.Units.Unit.s : Gardezo.Platform.Units.Unit.kHz, Gardezo.Platform.Units.Unit.dBm,
                    new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), false,
                    false)
                {
                    IFBandwidth_kHz = result.IFBandwidth_kHz,
                    HPBandwidth_kHz = result.HalfPowerBandwidth_kHz
                };
            }
            else
            {
                sweep.NewPoints.Clear();
            }
            foreach (var kv in result.Points)
            {
                // Time-mode keys are divided by 1000 for the seconds axis, so key 2500 becomes
                // 2.5.
                double index = m_props.TimeMode ? kv.Key / 1000 : kv.Key;
                sweep.Points[index] = new ComplexNumber(kv.Value, 0);
                sweep.NewPoints[index] = new ComplexNumber(kv.Value, 0);
            }
            // Refreshed on every result, so a buffer carried over between results shows the latest
            // bandwidths.
            sweep.IFBandwidth_kHz = result.IFBandwidth_kHz;
            sweep.HPBandwidth_kHz = result.HalfPowerBandwidth_kHz;
            sweep.EndOfSweep = result.Complete;
            sweep.CompleteSweep = result.Complete || result.SweepIteration != 0;

            //Push result
            RxPorts.First().Value.Buffer.OnNext(sweep);
        }

        /// <summary>
        /// Pushes a final TraceData with the sweep marked as ended, creating an empty one when no
        /// data arrived, then raises the stopped event with a null exception.
        /// </summary>
        private void Finish()
        {
            //Mark scan complete
            TraceData sweep = RxPorts.First().Value.Buffer.Value;
            if (sweep == null)
            {
                sweep = new TraceData(MeasurementType.Spectrum, m_props.TimeMode ? Gardezo.Platform.Units.Unit.s : Gardezo.Platform.Units.Unit.kHz, Gardezo.Platform.Units.Unit.dBm,
                    new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), true,
                    false);
            }
            else
            {
                sweep.EndOfSweep = true;
            }

            //Push result
            RxPorts.First().Value.Buffer.OnNext(sweep);

            //Signal sweep stopped
            FireStopped(new ExceptionEventArgs(null));
        }

        #endregion Methods
    }
}
