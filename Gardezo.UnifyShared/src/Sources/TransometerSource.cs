/*
 * Runs a transmission sweep from one transmit port to one or more receive ports and publishes the
 * results into per-receive-port buffers that attached traces observe. TryAttach accepts a trace
 * only when its measurement type, ports, instrument types, group and sweep settings match this
 * source, creating an RxPort for the trace's second port when needed. CanStart and StartAsync
 * check the transmit device and the calibrated receive devices. StartAsync then streams sweep
 * results through Process into the matching buffer, and Finish closes every buffer and raises the
 * stopped event. StartAsync and Process share m_props, m_cts and m_cancellationScheduled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Sources
{
    public class TransometerSource : Source
    {
        /// <summary>
        /// Normalized sweep settings taken from a trace; TryAttach compares them field by field to
        /// decide whether a trace can share this source.
        /// </summary>
        private class Props
        {
            public bool TimeMode { get; set; }
            public Range Range_kHz { get; set; }
            public int NumPoints { get; set; }
            public int Duration_ms { get; set; }

            public Props(TraceModel trace)
            {
                TimeMode = trace.TimeMode;
                // In time mode the range collapses to its start, e.g. 100–500 kHz becomes 100–100,
                // so traces that differ only in the unused end still match.
                Range_kHz = trace.TimeMode ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : new Range(trace.Range_kHz);
                NumPoints = trace.TimeMode ? 1 : trace.NumPoints;
                // Zero means no duration limit; Process schedules cancellation only when this is
                // above zero.
                Duration_ms = (trace.UseDuration) ? trace.Duration_ms : 0;
            }
        }

        /// <summary>
        /// Settings captured from the constructor's trace; every later trace must match them to
        /// attach.
        /// </summary>
        private Props m_props;
        /// <summary>
        /// Replaced on each StartAsync and linked with the caller's token; Process uses it to stop
        /// the sweep after Duration_ms.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Keeps CancelAfter from being re-armed by every later result; reset at each start.
        /// </summary>
        private bool m_cancellationScheduled;

        public TransometerSource(TraceModel trace) : base(trace)
        {
            m_props = new Props(trace);
        }

        public override bool TryAttach(TraceModel trace)
        {
            // return false if incoming trace is null
            if (trace == null)
            {
                LogVerbose($"[{GetType().Name}] TryAttach failed - trace is null");
                return false;
            }

            // Each check appends its outcome to s, and the first failing check logs it and returns
            // false.
            var s = $"[{GetType().Name}] TryAttach {trace.Port1?.Name ?? "NO PORT"}";

            // return false if source does not support trace measurement type
            var supportedMeasurementTypes = new[] { MeasurementType.Transmission };
            if (!supportedMeasurementTypes.Contains(trace.Type))
            {
                s += $" FAILURE! Source does not support trace measurement type ({trace.Type.ToString()}).";
                LogVerbose(s);
                return false;
            }

            // return false if ports are null
            if (trace.Port1 == null || trace.Port2 == null)
            {
                s += $" FAILURE! Trace ports cannot be null.";
                LogVerbose(s);
                return false;
            }

            // return false if ports are the same
            if (trace.Port1 == trace.Port2)
            {
                s += $" FAILURE! Trace ports must be different for this source.";
                LogVerbose(s);
                return false;
            }

            // return false if incoming trace does not match TxPort exactly
            if (TxPort != trace.Port1)
            {
                s += $" FAILURE! Trace ({trace.Port1.Name}) does not match source ({TxPort.Name}).";
                LogVerbose(s);
                return false;
            }

            // return false if incoming trace device type does not match source
            if (trace.InstrumentType1 != InstrumentType1)
            {
                s += $" FAILURE! Trace device type 1 ({trace.InstrumentType1}) does not match source device type 1 ({InstrumentType1}).";
                LogVerbose(s);
                return false;
            }

            // return false if incoming trace device type does not match source
            if (trace.InstrumentType2 != InstrumentType2)
            {
                s += $" FAILURE! Trace device type 2 ({trace.InstrumentType2}) does not match source device type 2 ({InstrumentType2}).";
                LogVerbose(s);
                return false;
            }

            // if we make it to here, TxPort must match.

            // return false if incoming trace group does not match
            if (trace.Group != Group)
            {
                s += $" FAILURE! Trace group ({trace.Group}) does not match source group ({Group}).";
                LogVerbose(s);
                return false;
            }

            // finally check the setup properties
            var attachProps = new Props(trace);
            // Only equal normalized settings allow sharing, because all receive ports are fed by
            // one sweep configured from m_props.
            if (m_props.TimeMode == attachProps.TimeMode
                && m_props.Range_kHz.Equals(attachProps.Range_kHz)
                && m_props.NumPoints == attachProps.NumPoints
                && m_props.Duration_ms == attachProps.Duration_ms)
            {
                // if this RxPort does not already exist then add ...
                if (!RxPorts.TryGetValue(trace.Port2, out var rx))
                {
                    rx = new RxPort(trace.Cal);
                    AddRxPort(trace.Port2, rx);
                }
                // point trace data at associated observable
                trace.Attach(this, rx.Buffer);
                s += $" SUCCESS!";
                LogVerbose(s);
                return rx.Attached = true;
            }
            else
            {
                s += $" FAILURE! Initial source trace properties do not match attaching trace properties.";
                LogVerbose(s);
                return false;
            }
        }

        /// <summary>
        /// Checks one receive port in order: device present, instrument type matches, transmission
        /// supported, and the RxPort's calibration is valid.
        /// </summary>
        bool DeviceCanStart(KeyValuePair<PortModel, RxPort> p, InstrumentType? instrumentType)
        {
            var port = p.Key;
            var s = $"[{GetType().Name}] RxPort device ";

            if (port.Device == null)
            {
                s += $"CANNOT start! No device found.";
                LogVerbose(s);
                return false;
            }
            if (port.Device?.InstrumentType != instrumentType)
            {
                s += $"CANNOT start! Instrument type ({port.Device?.InstrumentType}) does not match source instrument type ({instrumentType}).";
                LogVerbose(s);
                return false;
            }
            if (!port.Device.SupportedMeasurementTypes.Contains(MeasurementType.Transmission))
            {
                s += $"CANNOT start! Instrument type ({port.Device?.InstrumentType}) does not support transmission mode";
                LogVerbose(s);
                return false;
            }
            if (p.Value.Cal.Status != CalStatus.Valid)
            {
                s += $"CANNOT start! {port.Name} device NOT calibrated";
                LogVerbose(s);
                return false;
            }

            s += $"CAN start!";
            LogVerbose(s);
            return true;
        }

        public override bool CanStart
        {
            get
            {
                LogVerbose($"[{GetType().Name}] Checking if source can start...");

                var s = $"[{GetType().Name}] TxPort device ";
                if (TxPort == null)
                {
                    s += $"CANNOT start! TxPort is null.";
                    LogVerbose(s);
                    return false;
                }
                if (TxPort.Device == null)
                {
                    s += $"CANNOT start! No device found.";
                    LogVerbose(s);
                    return false;
                }
                if (TxPort.Device?.InstrumentType != InstrumentType1)
                {
                    s += $"CANNOT start! Instrument type ({TxPort.Device?.InstrumentType}) does not match source instrument type ({InstrumentType1}).";
                    LogVerbose(s);
                    return false;
                }
                s += $"CAN start.";
                LogVerbose(s);

                LogVerbose($"[{GetType().Name}] Checking if RxPort device can start...");
                // Any returns false for an empty RxPorts, so a source with no receive ports cannot
                // start; it also stops at the first passing port, so later ports are not logged.
                if (!RxPorts.Any(p => DeviceCanStart(p, InstrumentType2)))
                    return false;

                return true;
            }
        }

        public override async Task StartAsync(bool checkRl, bool continuous, CancellationToken cancellationToken)
        {
            // The transmit device is used only if it supports transmission and implements ICaa;
            // otherwise the method returns below.
            var txCaa = (TxPort != null && TxPort.Device != null && TxPort.Device.SupportedMeasurementTypes.Contains(MeasurementType.Transmission))
                ? TxPort.Device as ICaa
                : null;

            // Receive devices that lack transmission support, do not implement ICaa or whose port
            // calibration is not valid are skipped.
            var rxCaas = RxPorts
                .Where(p => p.Key.Device != null && p.Key.Device.SupportedMeasurementTypes.Contains(MeasurementType.Transmission))
                .Select(p => new { p, caa = p.Key.Device as ICaa })
                .Where(a => a.caa != null && a.p.Value.Cal.Status == CalStatus.Valid)
                .Select(a => a.caa)
                .ToList();

            // This return happens before the try block, so Finish is not called and no stopped
            // event fires.
            if (txCaa == null || rxCaas.Count == 0)
                return;

            // Adapts Process to the single-argument form Do needs; the closure captures
            // continuous, so it sees the value reassigned below.
            void Process(CaaTransometerResult result) => this.Process(continuous, result, false);

            try
            {
                AppResources.Sentry.TrackEvent("Source.IVATransometer");

                // A fresh token source per run keeps a duration timer from an earlier run from
                // cancelling this one.
                m_cts = new CancellationTokenSource();
                m_cancellationScheduled = false;

                // Time mode or a duration forces continuous sweeping, so such runs end through
                // cancellation rather than after one sweep.
                continuous = continuous || m_props.TimeMode || m_props.Duration_ms > 0;

                // clear out all trace data points when in time mode
                if (m_props.TimeMode)
                    foreach (var p in RxPorts)
                        p.Value.Buffer.OnNext(null);

                // The linked token stops the sweep when either the caller cancels or the duration
                // timer fires.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cancellationToken))
                {
                    // Awaiting the observable waits for it to complete, and DefaultIfEmpty keeps
                    // the await from throwing when the sweep yields no results.
                    await txCaa
                        .TransometerSweep(continuous, m_props.Range_kHz, rxCaas, m_props.NumPoints, linked.Token)
                        .Do(Process)
                        .DefaultIfEmpty();
                }
            }
            finally
            {
                // Runs after completion, cancellation or an exception, so buffers get closed and
                // the stopped event fires once the sweep has begun.
                Finish();
            }
        }

        /// <summary>
        /// Merges one result into the buffer of the receive port whose Identifier matches the
        /// result's.
        /// </summary>
        private void Process(bool continuous, CaaTransometerResult result, bool endOfSweep)
        {
            // The duration timer starts at the first result that carries points, not at start;
            // with Duration_ms 5000, cancellation comes 5 s after that result.
            if (m_props.Duration_ms > 0 && !m_cancellationScheduled && result.Points.Count > 0)
            {
                m_cts.CancelAfter(m_props.Duration_ms);
                m_cancellationScheduled = true;
            }

            double? start_kHz = null;

            var rx = RxPorts
                .Where(p => p.Key.Identifier == result.Identifier)
                .Select(p => p.Value)
                .FirstOrDefault();

            // A result whose identifier matches no receive port is dropped.
            if (rx == null)
                return;

            // Reusing the current buffer lets points accumulate across results; a new one is made
            // only when the buffer was reset to null.
            var buffer = rx.Buffer.Value ?? new TraceData(MeasurementType.Transmission, m_props.TimeMode ? Unit.s : Unit.MHz, Unit.dB, new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), false, false, null, null, null, null);

            // NewPoints holds only this result's points while Points keeps everything; a repeated
            // key overwrites its earlier value.
            buffer.NewPoints.Clear();

            foreach (var p in result.Points)
            {
                // The progress position is the sweep start in time mode and otherwise the key of
                // the last point processed.
                start_kHz = m_props.TimeMode ? result.SweepRange_kHz.Start : p.Key;
                // Keys are divided by 1000: time-mode keys in ms, e.g. 2500 becomes 2.5 on the
                // seconds axis; frequency keys in kHz, e.g. 700000 becomes 700 on the MHz axis.
                var freqMHz = p.Key / 1000d;
                // Only the real part is carried; the imaginary part is always 0.
                buffer.Points[freqMHz] = new ComplexNumber(p.Value, 0);
                buffer.NewPoints[freqMHz] = new ComplexNumber(p.Value, 0);
            }

            buffer.EndOfSweep = result.Complete;
            // After the first iteration CompleteSweep stays true, since any SweepIteration other
            // than 0 sets it.
            buffer.CompleteSweep = result.Complete || result.SweepIteration != 0;
            // fire progress event
            // in non-time mode, results are keyed on frequency so take params from SweepRange_kHz
            // in time mode results are per service (port), so keying gets lost. Store port start time with buffer, and use that for progress.
            if (start_kHz != null)
                FireProgress(new ProgressEventArgs((double)start_kHz, result.SweepRange_kHz.Start, result.SweepRange_kHz.End, ""));

            // The same buffer object is republished, so observers see the accumulated Points plus
            // this result's NewPoints.
            rx.Buffer.OnNext(buffer);
        }

        /// <summary>
        /// Marks each receive buffer as end of sweep and republishes it, then raises the stopped
        /// event with a null exception.
        /// </summary>
        private void Finish()
        {
            foreach (var rx in RxPorts.Values)
            {
                var buffer = rx.Buffer.Value ?? new TraceData(MeasurementType.Transmission, m_props.TimeMode ? Unit.s : Unit.MHz, Unit.dB, new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), true, false, null, null, null, null);
                buffer.EndOfSweep = true;
                rx.Buffer.OnNext(buffer);
            }
            FireStopped(new ExceptionEventArgs(null));
        }

    }
}
