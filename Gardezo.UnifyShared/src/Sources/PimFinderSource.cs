/*
 * Runs PIM finder measurements: it binds matching traces to a shared receive buffer, checks that
 * the needed instruments are present, drives the sweeps and streams each result into that buffer.
 * The constructor snapshots the creating trace's settings into Props, and TryAttach accepts a
 * later trace only if its own Props and its ports, instrument types and group agree. StartAsync
 * takes one of two paths: an IPA tone generator swept together with a CAA spectrometer, or a CAA
 * spectrometer alone. Every spectrometer result passes through Process into the first RxPort's
 * buffer, and Finish closes every buffer and raises the stopped event. m_cts and
 * m_cancellationScheduled are reset on each start and let Process stop a run after Duration_ms.
 */
using Gardezo.Platform.Plots;
using Gardezo.Platform;
using System;
using System.Linq;
using System.Threading.Tasks;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using System.Threading;
using System.Collections.Generic;
using System.Reactive.Linq;
using Gardezo.Platform.Pim;
using Gardezo.UnifyShared.Models;
using Gardezo.CaaCore.Enums;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Sources
{
    public class PimFinderSource : Source
    {
        /// <summary>
        /// Settings snapshot of the trace that created this source; it is the reference for
        /// TryAttach and supplies the sweep parameters in StartAsync.
        /// </summary>
        private Props m_props;
        /// <summary>
        /// Created anew on each start and linked with the caller's token; Process calls CancelAfter
        /// on it to end a timed run.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Keeps CancelAfter to a single call per run; StartAsync sets it back to false.
        /// </summary>
        private bool m_cancellationScheduled;

        /// <summary>
        /// Normalised subset of trace settings, built the same way for the source and for each
        /// candidate trace so TryAttach can compare them field by field.
        /// </summary>
        private class Props
        {
            public int Duration_ms { get; set; }
            public bool TimeMode { get; set; }
            public Range Range_kHz { get; set; }
            public int NumPoints { get; set; }
            public MeasurementType Type { get; set; }
            public Product Product { get; set; }
            public string RxBand { get; set; }
            public double RxSweepStep_kHz { get; set; }
            public Range TxRange1_kHz { get; set; }
            public Range TxRange2_kHz { get; set; }
            public double PowerSetpoint1_dBm { get; set; }
            public double PowerSetpoint2_dBm { get; set; }
            public List<PowerMeasurementModel> PowerMeasurements { get; set; }

            public Props(TraceModel trace)
            {
                TimeMode = trace.TimeMode;
                // In time mode both ends of the range take the start frequency, so only the start
                // frequency takes part in the comparison.
                Range_kHz = trace.TimeMode ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : new Range(trace.Range_kHz);
                NumPoints = trace.TimeMode ? 1 : trace.NumPoints;
                // Duration is kept only for IPA traces or when UseDuration is set; otherwise it is
                // 0, which Process treats as no timed stop.
                Duration_ms = trace.InstrumentType1 == InstrumentType.IPA || trace.UseDuration ? trace.Duration_ms : 0;
                Type = trace.Type;
                Product = trace.Product;
                RxBand = trace.RxBand;
                // Always 0, so the step comparison in TryAttach never rejects a trace, and the IPA
                // sweep is always given a step of 0.
                RxSweepStep_kHz = 0;
                // Both tone ranges are reduced to their start frequency, which is the only value
                // StartAsync uses to compute the intermod frequency.
                TxRange1_kHz = new Range(trace.TxRange1_kHz.Start, trace.TxRange1_kHz.Start);
                TxRange2_kHz = new Range(trace.TxRange2_kHz.Start, trace.TxRange2_kHz.Start);
                PowerSetpoint1_dBm = trace.PowerSetpoint1_dBm;
                PowerSetpoint2_dBm = trace.PowerSetpoint2_dBm;
                // A new list is built, so later adds or removes on the trace's own list do not
                // change this snapshot.
                PowerMeasurements = new List<PowerMeasurementModel>(trace.PowerMeasurements);
            }
        }

        public PimFinderSource(TraceModel trace) : base(trace)
        {
            m_props = new(trace);
        }

        /// <summary>
        /// Checks run in a fixed order; each failure appends its reason to the log line and returns
        /// false. On success the trace is attached to an RxPort buffer, which may be shared with
        /// earlier traces.
        /// </summary>
        public override bool TryAttach(TraceModel trace)
        {
            // Must exist
            if (trace == null)
            {
                LogVerbose("[" + GetType().Name + "] TryAttach failed - trace is null");
                return false;
            }

            // Log line built up step by step and written once, whether the outcome is success or
            // failure.
            string str = "[" + GetType().Name + "] TryAttach " + (trace.Port1?.Name ?? "NO PORT");

            // Check that it's for the proper measurement type
            if (!new[] { MeasurementType.PIMFinder }.Contains(trace.Type))
            {
                str += " FAILURE! Source does not support trace measurement type (" + trace.Type.ToString() + ").";
                LogVerbose(str);
                return false;
            }

            // Check that trace Port 1 matches source Tx port
            if (TxPort != trace.Port1)
            {
                str += $" FAILURE! Trace ({trace.Port1?.Name ?? "NO PORT"}) does not match source ({TxPort?.Name ?? "NO PORT"}).";
                LogVerbose(str);
                return false;
            }

            // If we expected a second instrument, Port 2 must exist (and be different)
            if (InstrumentType2 != null && trace.Port1 == trace.Port2)
            {
                str += $" FAILURE! Trace ports must be different for this source.";
                LogVerbose(str);
                return false;
            }

            // Check that trace Device 1 type matches source Device 1 type
            if (trace.InstrumentType1 != InstrumentType1)
            {
                str += $" FAILURE! Trace device type 1 ({trace.InstrumentType1}) does not match source device type 1 ({InstrumentType1}).";
                LogVerbose(str);
                return false;
            }

            // Check that trace Device 2 type matches source Device 2 type
            if (trace.InstrumentType2 != InstrumentType2)
            {
                str += $" FAILURE! Trace device type 2 ({trace.InstrumentType2}) does not match source device type 2 ({InstrumentType2}).";
                LogVerbose(str);
                return false;
            }

            // Check that trace source group matches
            if (trace.Group != Group)
            {
                str += $" FAILURE! Trace group ({trace.Group}) does not match source group ({Group}).";
                LogVerbose(str);
                return false;
            }

            // Check trace properties match rx/tx properties
            var traceProps = new Props(trace);
            // Receiver settings are compared for every instrument type, Duration_ms included, so
            // two traces with different timed stops cannot share the source.
            if (
                (m_props.TimeMode != traceProps.TimeMode ||
                !m_props.Range_kHz.Equals(traceProps.Range_kHz) ||
                m_props.NumPoints != traceProps.NumPoints) ||
                m_props.Duration_ms != traceProps.Duration_ms
            )
            {
                str += " FAILURE! Properties for receiver device do not match trace settings.";
                LogVerbose(str);
                return false;
            }
            // Tone generator settings matter only when the first instrument is an IPA.
            if (
                InstrumentType1 == InstrumentType.IPA &&
                (m_props.Product != traceProps.Product ||
                m_props.RxBand != traceProps.RxBand ||
                m_props.RxSweepStep_kHz != traceProps.RxSweepStep_kHz ||
                !m_props.TxRange1_kHz.Equals(traceProps.TxRange1_kHz) ||
                !m_props.TxRange2_kHz.Equals(traceProps.TxRange2_kHz) ||
                m_props.PowerSetpoint1_dBm != traceProps.PowerSetpoint1_dBm ||
                m_props.PowerSetpoint2_dBm != traceProps.PowerSetpoint2_dBm)
            )
            {
                str += " FAILURE! Properties for tone generator device do not match trace settings.";
                LogVerbose(str);
                return false;
            }
            // For IVA the power measurements must match in count, and each stored range must
            // appear somewhere in the trace's list; order is ignored, so stored [A, B] accepts
            // trace [B, A].
            if (
                InstrumentType1 == InstrumentType.IVA &&
                (
                    m_props.PowerMeasurements.Count != traceProps.PowerMeasurements.Count ||
                    !m_props.PowerMeasurements.All(p => traceProps.PowerMeasurements.Any(p2 => p2.Range_kHz.Equals(p.Range_kHz)))
                )
            )
            {
                str += " FAILURE! Properties for receiver device power measurements do not match trace settings.";
                LogVerbose(str);
                return false;
            }

            // With an IPA the receive side is Port2, the spectrometer; otherwise Port1 is both the
            // measured and the receiving port.
            RxPort? rxPort = null;
            // If type 1 was IPA, we are attaching to the rx
            if (InstrumentType1 == InstrumentType.IPA)
            {
                // Must exist
                if (trace.Port2 == null)
                {
                    str += " FAILURE! Port 2 cannot be null.";
                    LogVerbose(str);
                    return false;
                }

                // Add rx port if not already present
                if (!RxPorts.TryGetValue(trace.Port2, out rxPort))
                {
                    rxPort = new RxPort(trace.Cal);
                    AddRxPort(trace.Port2, rxPort);
                }
            }
            // If type 1 was IVA, we are attaching to the top port (tx)
            else
            {
                // Must exist
                if (trace.Port1 == null)
                {
                    str += " FAILURE! Port 1 cannot be null.";
                    LogVerbose(str);
                    return false;
                }

                // Add rx port if not already present
                if (!RxPorts.TryGetValue(trace.Port1, out rxPort))
                {
                    rxPort = new RxPort(trace.Cal);
                    AddRxPort(trace.Port1, rxPort);
                }
            }

            // If we got the rx port, attach
            if (rxPort != null)
            {
                trace.Attach(this, rxPort.Buffer);
                str += " SUCCESS!";
                LogVerbose(str);
                // The assignment yields true, so the port is marked attached and success is
                // returned in one step.
                return rxPort.Attached = true;
            }

            str += " FAILURE! Could not attach rx port.";
            LogVerbose(str);

            return false;
        }

        /// <summary>
        /// Returns false if the port has no device or its instrument type differs from the one
        /// given; the reason is written to the log.
        /// </summary>
        private bool DeviceCanStart(KeyValuePair<PortModel, RxPort> p, InstrumentType? instrumentType)
        {
            // This function is used to ensure that the device in a receiver
            // source's RxPort is of the instrument type expected by the source.

            // Note that p.Value (the device's RxPort, if available) is not checked,
            // because in actual testing scenarios (measurement-time), there may not
            // be a properly-configured trace/measurement (i.e., a porper "RxPort"),
            // so much as a generic device that can be controlled as a PS or VNA itself.

            PortModel port = p.Key;
            string str = "[" + GetType().Name + "] RxPort device ";

            // Must have a device
            if (port.Device == null)
            {
                str += "CANNOT start! No device found.";
                LogVerbose(str);
                return false;
            }

            // Device must be the right type
            if (port.Device?.InstrumentType != instrumentType)
            {
                str += $"CANNOT start! Instrument type ({port.Device?.InstrumentType}) does not match source instrument type ({instrumentType}).";
                LogVerbose(str);
                return false;
            }

            // Success!
            str += "CAN start!";
            LogVerbose(str);
            return true;
        }

        /// <summary>
        /// For an IPA source the tx device is checked first, then at least one receive port must
        /// hold a device of InstrumentType2; otherwise at least one receive port must hold an
        /// InstrumentType1 device.
        /// </summary>
        public override bool CanStart
        {
            get
            {
                LogVerbose("[" + GetType().Name + "] Checking if source can start...");

                // If we were expecting an IPA, check that
                if (InstrumentType1 == InstrumentType.IPA)
                {
                    string str = "[" + GetType().Name + "] TxPort device ";

                    // Must have tx port
                    if (TxPort == null)
                    {
                        str += "CANNOT start! TxPort is null.";
                        LogVerbose(str);
                        return false;
                    }

                    // Must have device
                    if (TxPort.Device == null)
                    {
                        str += "CANNOT start! No device found.";
                        LogVerbose(str);
                        return false;
                    }

                    // The device type must match
                    if (TxPort.Device?.InstrumentType != InstrumentType1)
                    {
                        str += $"CANNOT start! Device type ({TxPort.Device?.InstrumentType}) does not match source device type ({InstrumentType1}).";
                        LogVerbose(str);
                        return false;
                    }

                    // OK so far
                    str += "CAN start.";
                    LogVerbose(str);

                    LogVerbose("[" + GetType().Name + "] Checking if RxPort device can start...");

                    // If expecting second device (IVA), check that device is there
                    if (!RxPorts.Any(p => DeviceCanStart(p, InstrumentType2)))
                    {
                        return false;
                    }

                    // OK
                    return true;
                }
                else
                {
                    // We were expecting an IVA, check that
                    if (!RxPorts.Any(p => DeviceCanStart(p, InstrumentType1)))
                    {
                        return false;
                    }

                    // OK
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns without running or calling Finish if the IPA path lacks an IPIM tx device or a
        /// CAA rx device, or if the first receive device is not a CAA.
        /// </summary>
        public override async Task StartAsync(bool checkRl, bool continuous, CancellationToken cancellationToken)
        {
            // The lambda captures the variable continuous, so when it is reassigned below, Process
            // receives the new value.
            var cb = new Action<CaaSpectrometerResult>(result => Process(continuous, result));

            // Set up tx device if IPA model
            if (InstrumentType1 == InstrumentType.IPA)
            {
                var txIPA = TxPort.Device as IPIM;
                // Only receive devices that implement ICaa are kept; the first one runs the
                // spectrometer sweep.
                var rxCaa = RxPorts.Select(p => new { p = p, caa = p.Key.Device as ICaa }).Where(x => x.caa != null).Select(x => x.caa).ToList();
                var rxCaa_lh = rxCaa.FirstOrDefault();
                if (txIPA != null && rxCaa_lh != null)
                {
                    try
                    {
                        AppResources.Sentry.TrackEvent("Source.PIMFinder");

                        // Keep linked token
                        m_cts = new CancellationTokenSource();
                        m_cancellationScheduled = false;

                        // Always need to run continuous
                        continuous = true;

                        // Get im
                        double im_kHz = m_props.Product.GetRxFrequency_kHz(m_props.TxRange1_kHz.Start, m_props.TxRange2_kHz.Start);

                        // Write out debug message
                        Console.WriteLine($"[PIMPimFinderSource] {m_props.TxRange1_kHz} {m_props.TxRange2_kHz} {m_props.Product} {im_kHz} {m_props.PowerSetpoint1_dBm} {m_props.PowerSetpoint2_dBm}");

                        // Pushing null makes Process start a new TraceData instead of adding to
                        // the previous run's points.
                        foreach (var p in RxPorts)
                        {
                            p.Value.Buffer.OnNext(null);
                        }

                        // The linked token is cancelled by the caller, by the timed stop on m_cts,
                        // or by the explicit Cancel after the first task ends.
                        using var lts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cancellationToken);

                        // We'll record this here for simplicity
                        var rxTask = Task.Run(async () =>
                        {
                            // Do runs Process for each result; DefaultIfEmpty lets the await
                            // finish when the sequence yields nothing, since awaiting an empty
                            // observable throws.
                            await rxCaa_lh.SpectrometerSweep(continuous, new Range(im_kHz, im_kHz), m_props.NumPoints, PreampMode.Low, new(), null, true, true, lts.Token).Do(cb).DefaultIfEmpty();
                        });
                        var txTask = Task.Run(async () =>
                        {
                            await txIPA.PimometerSweep(continuous, m_props.Product, m_props.RxBand, m_props.RxSweepStep_kHz, m_props.TxRange1_kHz, m_props.TxRange2_kHz, m_props.PowerSetpoint1_dBm, m_props.PowerSetpoint2_dBm, null, checkRl, lts.Token).DefaultIfEmpty();
                        });

                        // We'll wait for the first to complete/be cancelled
                        await Task.WhenAny(rxTask, txTask);

                        // Cancel the second one
                        lts.Cancel();

                        // And wait again until they both finish
                        await Task.WhenAll(rxTask, txTask);
                    }
                    finally
                    {
                        // Runs on success, on cancellation and on exceptions, so listeners always
                        // get an end of sweep and a stopped event.
                        Finish();
                    }
                }
            }
            // Otherwise this is an IVA measurement
            else if (RxPorts.First().Key.Device is ICaa monitor)
            {
                try
                {
                    AppResources.Sentry.TrackEvent("Source.IVAPimFinder");

                    // Keep linked token
                    m_cts = new CancellationTokenSource();
                    m_cancellationScheduled = false;

                    // If duration was specified, we run continuous
                    continuous = continuous || m_props.TimeMode || m_props.Duration_ms > 0;

                    // Clear buffer in Timed mode
                    if (m_props.TimeMode)
                    {
                        foreach (var p in RxPorts)
                        {
                            p.Value.Buffer.OnNext(null);
                        }
                    }

                    using var lts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cancellationToken);

                    // Each configured power measurement is passed to the spectrometer along with
                    // the range and point count.
                    await monitor.SpectrometerSweep(continuous, m_props.Range_kHz, m_props.NumPoints, PreampMode.Low, m_props.PowerMeasurements.Select(p => p.Measurement).ToList(), null, true, true, lts.Token).Do(cb).DefaultIfEmpty();
                }
                finally
                {
                    Finish();
                }
            }
        }

        /// <summary>
        /// Process a data point
        /// </summary>
        private void Process(bool continuous, CaaSpectrometerResult result)
        {
            // If set by user, queue stopping
            if (m_props.Duration_ms > 0 && !m_cancellationScheduled && result.Points.Count > 0)
            {
                m_cts.CancelAfter(m_props.Duration_ms);
                m_cancellationScheduled = true;
            }

            // Fire progress update
            if (result.Points.Count > 0)
            {
                // Progress is reported as the last point's key within the result's sweep range.
                FireProgress(new ProgressEventArgs(result.Points.Keys.Last(), result.SweepRange_kHz.Start, result.SweepRange_kHz.End, ""));
            }

            // All results go to the first RxPort's buffer, however many receive ports exist.
            var tr = RxPorts.First().Value.Buffer.Value;

            // A null buffer, after a reset or before any data, gets a new empty TraceData;
            // otherwise NewPoints is cleared so it holds only this result.
            if (tr == null)
            {
                tr = new TraceData(
                    Gardezo.Platform.MeasurementType.PIMFinder,
                    Gardezo.Platform.Units.Unit.dBm,
                    Gardezo.Platform.Units.Unit.m,
                    new SortedList<double, ComplexNumber>(),
                    new SortedList<double, ComplexNumber>(),
                    false,
                    false,
                    null,
                    null,
                    result.IFBandwidth_kHz,
                    result.HalfPowerBandwidth_kHz
                );
            }
            else
            {
                tr.NewPoints.Clear();
            }

            // Add points
            foreach (var p in result.Points)
            {
                // In time mode keys are divided by 1000, so a key of 2500 is stored at 2.5.
                double x = m_props.TimeMode ? p.Key / 1e3 : p.Key;

                // Use complex number interface for plot
                tr.Points[x] = new ComplexNumber(p.Value, 0);

                // Same for new points (used for peak freq calc)
                tr.NewPoints[x] = new ComplexNumber(p.Value, 0);
            }

            // Copy IF/HPBW
            tr.IFBandwidth_kHz = result.IFBandwidth_kHz;
            tr.HPBandwidth_kHz = result.HalfPowerBandwidth_kHz;

            tr.EndOfSweep = result.Complete;
            // CompleteSweep is true after the first pass: a completed result or any iteration
            // after iteration 0 sets it.
            tr.CompleteSweep = result.Complete || result.SweepIteration != 0;

            // Notify for plotting
            RxPorts.First().Value.Buffer.OnNext(tr);
        }

        /// <summary>
        /// Closes every receive buffer, not only the first: existing data is marked end of sweep,
        /// and an empty buffer gets a new empty TraceData, before the stopped event fires.
        /// </summary>
        private void Finish()
        {
            foreach (var p in RxPorts.Values)
            {
                var tr = p.Buffer.Value;
                if (tr == null)
                {
                    tr = new TraceData(
                        Gardezo.Platform.MeasurementType.PIMFinder,
                        Gardezo.Platform.Units.Unit.dBm,
                        Gardezo.Platform.Units.Unit.m,
                        new SortedList<double, ComplexNumber>(),
                        new SortedList<double, ComplexNumber>(),
                        true,
                        false,
                        null,
                        null,
                        null,
                        null
                    );
                }
                else
                {
                    tr.EndOfSweep = true;
                }
                p.Buffer.OnNext(tr);
            }
            // A null exception is passed, so a stop is reported the same way after completion,
            // cancellation or failure.
            FireStopped(new ExceptionEventArgs(null));
        }
    }
}
