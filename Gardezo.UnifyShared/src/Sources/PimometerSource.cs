/*
 * Runs a PIM measurement on a single device and feeds its results into the first rx port's buffer,
 * using an IPIM sweep for PIM traces or an IRTF sweep for DTP traces. Settings are copied from the
 * trace at construction into Props and RTFPimometerProps, and TryAttach lets later traces join
 * only when their settings match that copy. StartAsync awaits the device sweep and passes each
 * streamed result to the Process overload for its result type; Process merges the points into a
 * TraceData and pushes it with OnNext. Finish runs after every start to close the sweep and fire
 * Stopped. The RTF property follows the device's PropertyChanged, so connection changes raise
 * CanStartChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;
using Range = Gardezo.Platform.Range;
using Unit = Gardezo.Platform.Units.Unit;

namespace Gardezo.UnifyShared.Sources
{
    public class PimometerSource : Source
    {
        /// <summary>
        /// Copy of a trace's settings, used both to drive the sweep and as the baseline TryAttach
        /// compares other traces against.
        /// </summary>
        private class Props
        {
            public Product Product { get; set; }
            public string RxBand { get; set; }
            public Range TxRange1_kHz { get; set; }
            public Range TxRange2_kHz { get; set; }
            public double PowerSetpoint1_dBm { get; set; }
            public double PowerSetpoint2_dBm { get; set; }
            public bool TimeMode { get; set; }
            public MeasurementType MeasurementType { get; set; }
            public double RxSweepStep_kHz { get; set; }
            public int Duration_ms { get; set; }
            public double Range_m { get; set; } 
            public double VelocityFactor { get; set; } 

            public Props(TraceModel trace)
            {
                Product = trace.Product;
                RxBand = trace.RxBand;
                PowerSetpoint1_dBm = trace.PowerSetpoint1_dBm;
                PowerSetpoint2_dBm = trace.PowerSetpoint2_dBm;
                Range_m = trace.DTFRange_m;
                VelocityFactor = trace.DTFVelocityFactor;
                MeasurementType = trace.Type;
                // DTP traces never run in time mode, so they always take the swept branch below.
                TimeMode = MeasurementType != MeasurementType.DTP && trace.TimeMode;
                if (TimeMode)
                {
                    RxSweepStep_kHz = 0; 
                    // In time mode each tx range collapses to its start point, so the tones stay
                    // fixed. For example, 925000..960000 kHz becomes 925000..925000. Two traces
                    // whose ranges differ only in their end point therefore compare equal in
                    // TryAttach.
                    TxRange1_kHz = new Range(trace.TxRange1_kHz.Start, trace.TxRange1_kHz.Start);
                    TxRange2_kHz = new Range(trace.TxRange2_kHz.Start, trace.TxRange2_kHz.Start);
                    Duration_ms = trace.Duration_ms;
                }
                else
                {
                    RxSweepStep_kHz = trace.RxSweepStep_kHz; 
                    TxRange1_kHz = new Range(trace.TxRange1_kHz); 
                    TxRange2_kHz = new Range(trace.TxRange2_kHz); 
                    // Without UseDuration, Duration_ms is 0, which StartAsync and Process treat as
                    // no timed stop.
                    Duration_ms = trace.UseDuration ? trace.Duration_ms : 0;
                }
            }
        }

        private Props m_props;
        /// <summary>
        /// Fixed at construction and true only for DTP traces. It selects the device path in
        /// StartAsync and the checks in TryAttach and DeviceCanStart.
        /// </summary>
        private readonly bool m_useRtf;
        private readonly RTFPimometerProps m_rtfProps;
        /// <summary>
        /// Created on each PIM start. Process calls CancelAfter on it once, and
        /// m_cancellationScheduled keeps the timer from being restarted by later results in the
        /// same run.
        /// </summary>
        private System.Threading.CancellationTokenSource m_cts;
        private bool m_cancellationScheduled;
        private IRTF m_rtf;
        
        public PimometerSource(TraceModel trace) : base(trace)
        {
            m_props = new Props(trace);
            m_rtfProps = new RTFPimometerProps(trace);
            if (trace.Type == MeasurementType.DTP)
            {
                m_useRtf = true;
                // Assigned through the RTF setter so the PropertyChanged subscription is made and
                // CanStartChanged fires.
                RTF = trace.Port1?.Device as IRTF;
            }
            else
            {
                m_useRtf = false;
                RTF = null;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            if (m_rtf != null)
            {
                // Unsubscribing stops the device's event from holding a reference to this source
                // after disposal.
                m_rtf.PropertyChanged -= OnRTFPropertyChanged;
            }
        }

        public override bool TryAttach(TraceModel trace)
        {
            if (trace == null)
            {
                LogVerbose($"[{GetType().Name}] TryAttach failed - trace is null");
                return false;
            }
            var str = $"[{GetType().Name}] TryAttach {trace.Port1?.Name ?? "NO PORT"}";
            // A source accepts only the one measurement type its mode was built for.
            var supportedTypes = m_useRtf
                ? new[] { MeasurementType.DTP }
                : new[] { MeasurementType.PIM };
            if (!supportedTypes.Contains(trace.Type))
            {
                str += $" FAILURE! Source does not support trace measurement type ({trace.Type}).";
                LogVerbose(str);
                return false;
            }
            if (trace.InstrumentType1 != InstrumentType1)
            {
                str += $" FAILURE! Trace device type ({trace.InstrumentType1}) does not match source device type ({InstrumentType1}).";
                LogVerbose(str);
                return false;
            }
            if (trace.Group != Group)
            {
                str += $" FAILURE! Trace group ({trace.Group}) does not match source group ({Group}).";
                LogVerbose(str);
                return false;
            }
            RxPort rxPort;
            if (trace.Port1 == null || !RxPorts.TryGetValue(trace.Port1, out rxPort))
            {
                str += $" FAILURE! Trace port ({trace.Port1?.Name ?? "NONE"}) not found in initial source ports ({string.Join(",", RxPorts.Select(p => p.Key.Name))}).";
                LogVerbose(str);
                return false;
            }
            // Builds Props from the candidate trace and compares them with this source's copy.
            // Shared tx and power fields are checked first, then the fields that matter only to
            // the active mode.
            var props = new Props(trace);
            if (
                m_props.Product != props.Product ||
                m_props.RxBand != props.RxBand ||
                !m_props.TxRange1_kHz.Equals(props.TxRange1_kHz) ||
                !m_props.TxRange2_kHz.Equals(props.TxRange2_kHz) ||
                m_props.PowerSetpoint1_dBm != props.PowerSetpoint1_dBm ||
                m_props.PowerSetpoint2_dBm != props.PowerSetpoint2_dBm
            )
            {
                str += " FAILURE! Measurement properties do not match trace settings.";
                LogVerbose(str);
                return false;
            }
            if (!m_useRtf)
            {
                if (
                    m_props.TimeMode != props.TimeMode ||
                    m_props.MeasurementType != props.MeasurementType ||
                    m_props.RxSweepStep_kHz != props.RxSweepStep_kHz ||
                    m_props.Duration_ms != props.Duration_ms
                )
                {
                    str += " FAILURE! PIM measurement properties do not match trace settings.";
                    LogVerbose(str);
                    return false;
                }
            }
            else
            {
                if (
                    m_props.Range_m != props.Range_m ||
                    m_props.VelocityFactor != props.VelocityFactor
                )
                {
                    str += " FAILURE! RTF measurement properties do not match trace settings.";
                    LogVerbose(str);
                    return false;
                }
            }
            if (rxPort != null)
            {
                trace.Attach(this, rxPort.Buffer);
                str += " SUCCESS!";
                LogVerbose(str);
                // Hooks the trace to the port's buffer, marks the port attached, and returns true.
                return rxPort.Attached = true;
            }
            else
            {
                str += " FAILURE! Could not attach rx port.";
                LogVerbose(str);
                return false;
            }
        }

        /// <summary>
        /// Checks a single port and logs the first reason it cannot start.
        /// </summary>
        private bool DeviceCanStart(KeyValuePair<PortModel, RxPort> p, InstrumentType? instrumentType)
        {
            var portMap = p.Key;
            var str = $"[{GetType().Name}] PIM device ";
            if (portMap.Device == null)
            {
                str += "CANNOT start! No device found.";
                LogVerbose(str);
                return false;
            }
            if (portMap.Device?.InstrumentType != instrumentType)
            {
                str += $"CANNOT start! Instrument type ({portMap.Device?.InstrumentType}) does not match source instrument type ({instrumentType}).";
                LogVerbose(str);
                return false;
            }
            // The connection check uses the source-wide RTF device, not the port's own device.
            if (m_useRtf && (RTF == null || !RTF.Connected))
            {
                str += "CANNOT start! RTF device not found or not connected.";
                LogVerbose(str);
                return false;
            }
            DtpCal cal;
            // Only a DtpCal calibration is checked; a port with another cal type or none passes.
            // UpdateStatus refreshes the status before Status is read.
            if (m_useRtf && (cal = p.Value.Cal as DtpCal) != null)
            {
                cal.UpdateStatus();
                if (cal.Status != CaaCommon.CalStatus.Present)
                {
                    str += "CANNOT start! RTF device NOT calibrated";
                    LogVerbose(str);
                    return false;
                }
            }
            str += "CAN start!";
            LogVerbose(str);
            return true;
        }

        /// <summary>
        /// True when at least one rx port passes every check.
        /// </summary>
        public override bool CanStart => RxPorts.Any(p => DeviceCanStart(p, InstrumentType1));
        
        public override async Task StartAsync(bool checkRl, bool continuous, CancellationToken cancellationToken)
        {
            try
            {
                // PIM Pimometer
                if (!m_useRtf)
                {
                    // Only the first port's device is used. If it is not an IPIM, nothing runs,
                    // but the finally block still calls Finish and fires Stopped.
                    var device1 = RxPorts.First().Key.Device;
                    if (device1 is IPIM pim)
                    {
                        AppResources.Sentry.TrackEvent("Source.Pimometer.PIM");
                        m_cts = new CancellationTokenSource();
                        m_cancellationScheduled = false;
                        // Time mode and a set duration force a continuous sweep. The run then ends
                        // only when m_cts fires after the duration or the caller's token is
                        // cancelled.
                        continuous = continuous || m_props.TimeMode || m_props.Duration_ms > 0;
                        if (m_props.TimeMode)
                        {
                            foreach (var rxPort in RxPorts)
                            {
                                // Clearing every port's buffer makes Process start a fresh
                                // TraceData, so earlier points don't mix into the new time-mode
                                // run.
                                rxPort.Value.Buffer.OnNext(null);
                            }
                        }
                        // The linked token lets either the duration timer or the caller stop the
                        // sweep.
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cancellationToken);
                        // Awaiting the observable waits for it to complete, and Do routes each
                        // result to Process. DefaultIfEmpty stops the await from throwing when the
                        // sweep emits no results.
                        await pim.PimometerSweep(
                            continuous: continuous,
                            m_props.Product,
                            m_props.RxBand,
                            m_props.RxSweepStep_kHz,
                            m_props.TxRange1_kHz,
                            m_props.TxRange2_kHz,
                            m_props.PowerSetpoint1_dBm,
                            m_props.PowerSetpoint2_dBm,
                            GetPimThreshold_dBm(),
                            checkRl,
                            cts.Token
                        ).Do(result => Process(continuous, result)).DefaultIfEmpty();
                    }
                }
                // RTF pimometer
                else
                {
                    if (RTF is IRTF rtf)
                    {
                        AppResources.Sentry.TrackEvent("Source.Pimometer.RTF");
                        // The RTF path passes the caller's token directly, so Duration_ms plays no
                        // part here.
                        await rtf.PimometerSweep(
                            continuous: continuous,
                            m_rtfProps,
                            calculateDistanceOnIpa: true,
                            checkRl,
                            cancellationToken: cancellationToken
                        ).Do(result => Process(continuous, result)).DefaultIfEmpty();
                    }
                }
            }
            finally
            {
                // Because Finish sits in finally, Stopped fires after cancellation or a device
                // exception as well as after normal completion.
                Finish();
            }
        }

        private void Process(bool continuous, PIMPimometerResult result)
        {
            // The duration timer starts at the first result that carries points, not at
            // StartAsync. For example, with Duration_ms 5000 the sweep is cancelled 5 s after
            // points first arrive.
            if (m_props.Duration_ms > 0 && !m_cancellationScheduled && result.Points.Count > 0)
            {
                m_cts.CancelAfter(m_props.Duration_ms);
                m_cancellationScheduled = true;
            }
            if (result.SweepRange_kHz!=null && result.Points.Count > 0)
            {
                // Reports progress as the last key received, placed within the sweep range.
                FireProgress(new ProgressEventArgs(result.Points.Keys.Last(), result.SweepRange_kHz.Start, result.SweepRange_kHz.End, ""));
            }
            // Only the first port's buffer receives data; the trace there is created on the first
            // result.
            var trace = RxPorts.First().Value.Buffer.Value;
            if (trace == null)
            {
                trace = new TraceData(
                    m_props.MeasurementType,
                    m_props.TimeMode ? Gardezo.Platform.Units.Unit.s : Gardezo.Platform.Units.Unit.Hz,
                    Gardezo.Platform.Units.Unit.dBm,
                    new SortedList<double, ComplexNumber>(),
                    new SortedList<double, ComplexNumber>(),
                    false,
                    false,
                    m_props.PowerSetpoint1_dBm,
                    m_props.PowerSetpoint2_dBm
                );
            }
            // NewPoints holds just this result's points while Points accumulates over the run. A
            // repeated key overwrites the earlier value in both.
            trace.NewPoints.Clear();
            foreach (var kvp in result.Points)
            {
                trace.Points[kvp.Key] = kvp.Value;
                trace.NewPoints[kvp.Key] = kvp.Value;
            }
            trace.EndOfSweep = result.Complete;
            // A sweep counts as complete once it has finished or once a later iteration has begun.
            // For example, SweepIteration 1 midway through still gives true.
            trace.CompleteSweep = result.Complete || result.SweepIteration != 0;
            RxPorts.First().Value.Buffer.OnNext(trace);
        }

        private void Process(bool continuous, RTFPimometerResult result)
        {
            // RTF progress is reported on a 0 to 100 scale.
            FireProgress(new ProgressEventArgs(result.Progress, 0, 100, ""));
            if (result.StandardPoints != null)
            {
                var trace = RxPorts.First().Value.Buffer.Value;
                if (trace == null)
                {
                    trace = new TraceData(
                        MeasurementType.DTP,
                        Gardezo.Platform.Units.Unit.m,
                        Gardezo.Platform.Units.Unit.dBm,
                        new SortedList<double, ComplexNumber>(),
                        new SortedList<double, ComplexNumber>(),
                        true,
                        true,
                        m_props.PowerSetpoint1_dBm,
                        m_props.PowerSetpoint2_dBm
                    );
                }
                // Each RTF result replaces the whole trace, unlike the PIM path, which accumulates
                // points.
                trace.Points.Clear();
                trace.NewPoints.Clear();
                // Enhanced points are used when present, otherwise standard points. Each value is
                // stored as the real part with a zero imaginary part.
                foreach (var kvp in result.EnhancedPoints ?? result.StandardPoints)
                {
                    trace.Points[kvp.Key] = new ComplexNumber(kvp.Value, 0);
                    trace.NewPoints[kvp.Key] = new ComplexNumber(kvp.Value, 0);
                }
                RxPorts.First().Value.Buffer.OnNext(trace);
            }
        }
        
        /// <summary>
        /// In PIM mode, marks the existing trace as ended, or pushes an empty trace if none exists,
        /// so subscribers always get a final value. In RTF mode it pushes nothing. In both modes it
        /// then fires Stopped with no exception.
        /// </summary>
        private void Finish()
        {
            if (!m_useRtf)
            {
                var trace = RxPorts.First().Value.Buffer.Value;
                if (trace == null)
                {
                    trace = new TraceData(
                        m_props.MeasurementType,
                        m_props.TimeMode ? Gardezo.Platform.Units.Unit.s : Gardezo.Platform.Units.Unit.Hz,
                        Gardezo.Platform.Units.Unit.dBm,
                        new SortedList<double, ComplexNumber>(),
                        new SortedList<double, ComplexNumber>(),
                        true,
                        false,
                        m_props.PowerSetpoint1_dBm,
                        m_props.PowerSetpoint2_dBm
                    );
                }
                else
                {
                    trace.EndOfSweep = true;
                }
                RxPorts.First().Value.Buffer.OnNext(trace);
            }
            FireStopped(new ExceptionEventArgs(null));
        }

        /// <summary>
        /// Looks in the first channel of the selected mode for traces driven by this source. It
        /// takes the first Maximum PIM limit that spans all X and converts its Y1 to dBm using both
        /// power setpoints. It returns null when none is found, and the sweep then gets no
        /// threshold.
        /// </summary>
        private double? GetPimThreshold_dBm()
        {
            var channel = AppResources.ConfigurationManager.UserState?.SelectedMode.Channels[0];
            if (channel == null)
            {
                return null;
            }
            foreach (var trace in channel.Traces)
            {
                if (trace.Source != this)
                {
                    continue;
                }
                foreach (var result in trace.LimitResults)
                {
                    var limit = result.Definition;
                    if (limit.Type == LimitType.Maximum
                        && limit.MeasurementType == MeasurementType.PIM
                        && limit.IsInfiniteX
                    )
                    {
                        return Unit.dBm.Convert(limit.Y1, limit.YUnit, m_props.PowerSetpoint1_dBm, m_props.PowerSetpoint2_dBm);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// In RTF mode a device change re-points RTF, which moves the PropertyChanged subscription
        /// to the new device.
        /// </summary>
        protected override void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
        {
            base.OnDeviceChanged(sender, e);
            if (m_useRtf)
            {
                RTF = e.To as IRTF;
            }
        }

        private IRTF RTF
        {
            get => m_rtf;
            set
            {
                // Assigning the same device is a no-op, so no duplicate subscription is made and
                // no event fires.
                if (m_rtf != value)
                {
                    if (m_rtf != null)
                    {
                        m_rtf.PropertyChanged -= OnRTFPropertyChanged;
                    }
                    m_rtf = value;
                    if (m_rtf != null)
                    {
                        m_rtf.PropertyChanged += OnRTFPropertyChanged;
                    }
                    // A null property name makes the handler raise CanStartChanged after every
                    // device swap, including a swap to null.
                    OnRTFPropertyChanged(this, new PropertyChangedEventArgs(null));
                }
            }
        }

        private void OnRTFPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty name follows the INotifyPropertyChanged convention for "all
            // properties changed", so it is treated like a change to Connected.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(IRTF.Connected))
            {
                FireCanStartChanged(EventArgs.Empty);
            }
        }
    }
}
