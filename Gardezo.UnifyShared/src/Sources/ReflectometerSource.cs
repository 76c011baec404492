using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unit = Gardezo.Platform.Units.Unit;
using System.ComponentModel;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Sources
{
    /// <summary>
    /// Reflectometer-capable source
    /// </summary>
    public class ReflectometerSource : Source
    {
        /// <summary>
        /// Source properties
        /// </summary>
        private class Props
        {
            /// <summary>
            /// Gets / sets whether to operate in zero-span "time domain" mode
            /// </summary>
            public bool TimeMode { get; set; }

            /// <summary>
            /// Gets / sets the sweep range
            /// </summary>
            public Range Range_kHz { get; set; }

            /// <summary>
            /// Gets / sets the number of points per sweep
            /// </summary>
            public int NumPoints { get; set; }

            /// <summary>
            /// Gets / sets the measurement duration (in milliseconds) to use when not in single sweep mode
            /// </summary>
            public int Duration_ms { get; set; }

            /// <summary>
            /// Gets / sets the receive band
            /// </summary>
            public string RxBand { get; set; }

            /// <summary>
            /// Gets / sets the range to one end of the interconnection in meters
            /// </summary>
            public double Range_m { get; set; }

            /// <summary>
            /// Gets / sets the velocity factor of the interconnection in (0..1]
            /// </summary>
            public double VelocityFactor { get; set; }

            /// <summary>
            /// Construct
            /// </summary>
            /// <param name="trace">Trace</param>
            public Props(TraceModel trace)
            {
                // NOTE: Only properties that adversely impact the measurement should impact auto-attachment
                TimeMode = trace.TimeMode;
                // In time mode the instrument sits on one frequency, so the range collapses to its
                // start and the end is ignored. A trace whose end differs only in time mode can
                // still attach.
                Range_kHz = trace.TimeMode ? new Range(trace.Range_kHz.Start, trace.Range_kHz.Start) : new Range(trace.Range_kHz);
                // Time mode measures a single frequency, so the point count is forced to 1 and the
                // trace's own count does not affect matching.
                NumPoints = trace.TimeMode ? 1 : trace.NumPoints;
                // Zero stands for "no duration limit". Traces that do not use a duration compare
                // equal whatever duration value they hold.
                Duration_ms = trace.UseDuration ? trace.Duration_ms : 0;
                RxBand = trace.RxBand;
                Range_m = trace.DTFRange_m;
                VelocityFactor = trace.DTFVelocityFactor;
            }
        }

        /// <summary>
        /// Source properties
        /// </summary>
        private Props m_props;

        /// <summary>
        /// Whether to use the IPA device specified by the port (false if none).
        /// </summary>
        private readonly bool m_useRtf;

        /// <summary>
        /// Measurement cancellation token source
        /// </summary>
        private CancellationTokenSource m_cts;

        /// <summary>
        /// Whether the measurement cancellation has been scheduled
        /// </summary>
        private bool m_cancellationScheduled;

        /// <summary>
        /// Reflectometer instrument
        /// </summary>
        private IRTF m_rtf;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="trace">Trace driving this source</param>
        public ReflectometerSource(TraceModel trace) : base(trace)
        {
            // Initialize the properties
            m_props = new Props(trace);

            // Initialize the instrument information
            if (trace.InstrumentType1 == InstrumentType.IPA)
            {
                m_useRtf = true;
                // The instrument is read from the trace's first port. A null port, or a device
                // that is not IRTF, leaves it null, and then the source cannot start until the
                // device changes.
                RTF = trace.Port1?.Device as IRTF;
            }
            else
            {
                m_useRtf = false;
                RTF = null;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            // Device events are unhooked after base disposal, so the handler stays registered
            // until the base has finished cleaning up.
            base.Dispose();

            // Deregister device events
            if (m_rtf != null)
                m_rtf.PropertyChanged -= OnRTFPropertyChanged;
        }

        /// <summary>
        /// Try attaching a trace to this source
        /// </summary>
        /// <param name="trace">Trace</param>
        /// <returns>True if success</returns>
        public override bool TryAttach(TraceModel trace)
        {
            // Check arguments
            if (trace == null)
            {
                LogVerbose($"[{GetType().Name}] TryAttach failed - trace is null");
                return false;
            }

            // Trace the auto-attachment
            string logstr = $"[{GetType().Name}] TryAttach {trace.Port1?.Name ?? "NO PORT"}";

            // Check the source type
            MeasurementType[] types = {
                MeasurementType.DTF,
                MeasurementType.ReturnLoss,
                MeasurementType.CableLoss
            };
            if (!types.Contains(trace.Type))
            {
                logstr += " FAILURE! Source does not support trace measurement type (" + trace.Type.ToString() + ").";
                LogVerbose(logstr);
                return false;
            }

            // Check the instrument type
            if (trace.InstrumentType1 != InstrumentType1)
            {
                logstr += $" FAILURE! Trace device type ({trace.InstrumentType1}) does not match source device type ({InstrumentType1}).";
                LogVerbose(logstr);
                return false;
            }

            // Check the instrument group
            if (trace.Group != Group)
            {
                logstr += $" FAILURE! Trace group ({trace.Group}) does not match source group ({Group}).";
                LogVerbose(logstr);
                return false;
            }

            // Check the trace port against the source ports
            if (trace.Port1 == null || !RxPorts.TryGetValue(trace.Port1, out RxPort rxport))
            {
                logstr += $" FAILURE! Trace port ({trace.Port1?.Name ?? "NONE"}) not found in initial source ports ({string.Join(",", RxPorts.Select(p => p.Key.Name))}).";
                LogVerbose(logstr);
                return false;
            }

            // Test for source properties match
            Props traceProps = new Props(trace);
            // Every property that changes the measurement must match exactly. A null receive band
            // and a blank one count as the same band; the doubles are compared exactly, with no
            // tolerance.
            if (m_props.TimeMode == traceProps.TimeMode &&
                m_props.Range_kHz.Equals(traceProps.Range_kHz) &&
                m_props.NumPoints == traceProps.NumPoints &&
                m_props.Duration_ms == traceProps.Duration_ms &&
                (m_props.RxBand == traceProps.RxBand || string.IsNullOrWhiteSpace(m_props.RxBand) && string.IsNullOrWhiteSpace(traceProps.RxBand)) &&
                m_props.Range_m == traceProps.Range_m &&
                m_props.VelocityFactor == traceProps.VelocityFactor)
            {
                trace.Attach(this, rxport.Buffer);
                logstr += $" SUCCESS!";
                LogVerbose(logstr);
                // Marks the port as attached and returns true in one step, so success is reported
                // only after the buffer is linked.
                return rxport.Attached = true;
            }

            logstr += " FAILURE! Initial source trace properties do not match attaching trace properties.";
            LogVerbose(logstr);
            return false;
        }

        /// <summary>
        /// Whether the device can currently start
        /// </summary>
        private bool DeviceCanStart(KeyValuePair<PortModel, RxPort> p, InstrumentType? instrumentType)
        {
            var port = p.Key;
            LogVerbose($"[{GetType().Name}] Checking if {port.Name} device can start...");
            string status = $"[{GetType().Name}] {port.Name} device ";
            if (port.Device == null)
            {
                status += "CANNOT start! No device found.";
                LogVerbose(status);
                return false;
            }

            // Compared as a nullable, so a device with no instrument type never matches a source
            // that has one.
            if (port.Device?.InstrumentType != instrumentType)
            {
                status += $"CANNOT start! Instrument type ({port.Device?.InstrumentType}) does not match source instrument type ({instrumentType}).";
                LogVerbose(status);
                return false;
            }

            // An IPA source also needs its reflectometer to be connected. The property setter
            // re-raises the can-start check whenever the connection changes.
            if (m_useRtf && (RTF == null || !RTF.Connected))
            {
                status += $"CANNOT start! RTF device not found or not connected.";
                LogVerbose(status);
                return false;
            }

            status += $"CAN start!";
            LogVerbose(status);
            return true;
        }

        /// <summary>
        /// Indicates that this source can be started
        /// </summary>
        public override bool CanStart => RxPorts.Any(p => DeviceCanStart(p, InstrumentType1));

        /// <summary>
        /// Start the source running.
        /// </summary>
        /// <param name="checkRl">Whether to enable RL check (only applies to IPA devices in RL mode)</param>
        /// <param name="continuous">Whether measurements are continuous until stopped (false if single sweep)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public override async Task StartAsync(bool checkRl, bool continuous, CancellationToken cancellationToken)
        {
            // Only the first port's device drives the measurement, and only the first port's
            // buffer gets the results.
            var device = RxPorts.First().Key.Device;
            if (device == null)
                return;

            try
            {
                if (m_useRtf)
                {
                    // IPA specific code
                    if (!(device is IRTF rtf))
                        return;

                    // Track IPA
                    AppResources.Sentry.TrackEvent("Source.Reflectometer.RTF");

                    // Invoke IPA specific functions
                    await rtf.ReflectometerSweep(continuous, m_props.RxBand, m_props.Range_m, m_props.VelocityFactor, true, checkRl, cancellationToken)
                             .Do(result => Process(continuous, result))
                             .DefaultIfEmpty();
                }
                else
                {
                    // IVA specific code
                    if (!(device is ICaa caa))
                        return;

                    // Track IVA
                    AppResources.Sentry.TrackEvent("Source.Reflectometer.IVA");

                    // Setup the cancellation 
                    m_cts = new CancellationTokenSource();
                    // Reset per run so a new duration window is scheduled for this sweep, not
                    // skipped because an earlier run already set the flag.
                    m_cancellationScheduled = false;

                    // Infinite treated the same as a single point continuous
                    continuous = continuous || m_props.TimeMode || m_props.Duration_ms > 0;

                    // Clear trace for TZ swep measurement
                    if (m_props.TimeMode)
                        foreach (var p in RxPorts)
                            p.Value.Buffer.OnNext(null);

                    // Link the user and measurement cancellation
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(m_cts.Token, cancellationToken))
                        await caa.ReflectometerSweep(continuous, new List<Range> { m_props.Range_kHz }, m_props.NumPoints, cts.Token)
                                 .Do(result => Process(continuous, result))
                                 .DefaultIfEmpty();
                }
            }
            finally
            {
                // Runs on success, on cancellation and on exceptions alike, so the trace is always
                // marked ended and the stopped event always fires.
                Finish();
            }
        }

        /// <summary>
        /// Process measurement results
        /// </summary>
        /// <param name="continuous">Whether measurements are continuous until stopped (false if single sweep)</param>
        /// <param name="result">Result</param>
        private void Process(bool continuous, CaaReflectometerResult result)
        {
            // Restart cancellation after first data point
            if (m_props.Duration_ms > 0 && !m_cancellationScheduled && result.Points.Count > 0)
            {
                // The duration is counted from the first point that holds data, not from the start
                // call, so instrument setup time does not eat into the measurement window. The
                // flag keeps it from being rescheduled on every later result.
                m_cts.CancelAfter(m_props.Duration_ms);
                m_cancellationScheduled = true;
            }

            // Update the progress UI
            if (result.Points.Count > 0)
                FireProgress(new ProgressEventArgs(result.Points.Keys.Last(), result.SweepRange_kHz.Start, result.SweepRange_kHz.End));

            // Get the trace data object
            var data = RxPorts.First().Value.Buffer.Value;

            bool complete = result.Complete;
            // A sweep counts as complete when this result ends it or when a later iteration is
            // running. From the second pass on, the trace already holds a full sweep that is being
            // overwritten.
            bool completeSweep = complete || result.SweepIteration != 0;
            // The buffer keeps the last data object, so later results add to it. Points collects
            // every point so far, while NewPoints holds only the points from this result.
            if (data == null)
                // First point
                data = new TraceData(MeasurementType.ReturnLoss, m_props.TimeMode ? Unit.s : Unit.kHz, null, new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), complete, completeSweep);
            else
                // Additional point(s)
                data.NewPoints.Clear();
            foreach (var p in result.Points)
            {
                // Time-mode keys are divided by 1000 to fit the seconds unit of the trace. For
                // example, a key of 2500 plots at 2.5 s.
                var x = m_props.TimeMode ? p.Key / 1000.0 : p.Key;
                var y = p.Value;
                data.Points[x] = y;
                data.NewPoints[x] = y;
            }
            data.EndOfSweep = complete;
            data.CompleteSweep = completeSweep;

            // Feed the graph
            RxPorts.First().Value.Buffer.OnNext(data);
        }

        /// <summary>
        /// Process measurement results
        /// </summary>
        /// <param name="continuous">Whether measurements are continuous until stopped (false if single sweep)</param>
        /// <param name="result">Result</param>
        private void Process(bool continuous, RTFReflectometerResult result)
        {
            // Update the progress UI
            FireProgress(new ProgressEventArgs(result.Progress, 0, 100));

            // Get the trace data object
            if (null != result.StandardPoints)
            {
                var data = RxPorts.First().Value.Buffer.Value;
                if (data == null)
                    // First point
                    data = new TraceData(MeasurementType.DTF, Unit.m, Unit.dB, new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), true, true);
                // Each result from this instrument replaces the whole distance trace, so the old
                // points are cleared instead of added to.
                data.Points.Clear();
                data.NewPoints.Clear();

                // Enhanced points are used whenever present; standard points are the fallback. The
                // real loss value goes into the real part, with the imaginary part set to zero.
                foreach (var p in result.EnhancedPoints ?? result.StandardPoints)
                {
                    data.Points[p.Key] = new ComplexNumber(p.Value, 0);
                    data.NewPoints[p.Key] = new ComplexNumber(p.Value, 0);
                }

                // Feed the graph
                RxPorts.First().Value.Buffer.OnNext(data);
            }
        }

        /// <summary>
        /// Finish source running
        /// </summary>
        private void Finish()
        {
            if (!m_useRtf)
            {
                // Get the trace data object
                var data = RxPorts.First().Value.Buffer.Value;
                // When no point ever arrived, an empty data object is still pushed, flagged end of
                // sweep but not a complete sweep, so the display can leave its running state.
                if (data == null)
                    // No points
                    data = new TraceData(MeasurementType.ReturnLoss, m_props.TimeMode ? Unit.s : Unit.kHz, null, new SortedList<double, ComplexNumber>(), new SortedList<double, ComplexNumber>(), true, false);
                else
                    // End of sweep
                    data.EndOfSweep = true;

                // Feed the graph
                RxPorts.First().Value.Buffer.OnNext(data);
            }

            // Signal stopped
            FireStopped(new ExceptionEventArgs(null));
        }

        #region Events -----------------------------------------------

        /// <summary>
        /// Called when the backing device changes.
        /// </summary>
        /// <param name="sender">Source</param>
        /// <param name="e">Event args</param>
        protected override void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
        {
            // Let the base handle the event
            base.OnDeviceChanged(sender, e);

            // Update RTF interface
            if (m_useRtf)
                RTF = e.To as IRTF;
        }

        /// <summary>
        /// Gets / sets the reflectometer instrument
        /// </summary>
        private IRTF RTF
        {
            get => m_rtf;
            set
            {
                // Same-reference assignments are ignored, so the handler is never hooked twice.
                if (m_rtf != value)
                {
                    // Deregister events
                    if (m_rtf != null)
                        m_rtf.PropertyChanged -= OnRTFPropertyChanged;

                    m_rtf = value;

                    // Register events
                    if (m_rtf != null)
                        m_rtf.PropertyChanged += OnRTFPropertyChanged;

                    // Call the handler
                    OnRTFPropertyChanged(this, new PropertyChangedEventArgs(null));
                }
            }
        }
        private void OnRTFPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty name means "all properties changed" under the PropertyChanged
            // convention, so it is handled like a change to Connected.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Connected")
                // Signal to reevaluate CanStart
                FireCanStartChanged(EventArgs.Empty);
        }

        #endregion --------------------------------------------------
    }
}
