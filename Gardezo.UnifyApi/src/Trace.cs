using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Contains the configuration of a trace.
    /// </summary>
    public class Trace
    {
        /// <summary>
        /// Gets or sets the trace id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the type of signal analysis instrument.
        /// </summary>
        public InstrumentType? InstrumentType { get; set; }

        /// <summary>
        /// Gets or sets the type of signal analysis instrument model.
        /// </summary>
        public string InstrumentModel { get; set; }

        /// <summary>
        /// Gets or sets the measuement type.
        /// </summary>
        public MeasurementType? MeasurementType { get; set; }

        /// <summary>
        /// Gets or sets the RF port numbers (up to 4).
        /// </summary>
        /// <remarks>
        /// Port numbers: 1-indexed for legacy, 0-indexed for new ShellTest, PIM, DTP
        /// </remarks>
        public IList<int> Ports { get; set; }

        /// <summary>
        /// Gets or sets the instrument group.
        /// </summary>
        /// <remarks>
        /// For instrument limited to 4 ports, traces can only be configured for either group 0 (Port 1, 2) or group 1 (Port 3, 4).
        /// It is necessary to pass both parameters portNumbers and group to indicates where the traces are desired to be configured.
        /// Note: Only applies to ShellTest trace and not other measurement types.
        /// </remarks>
        public int? Group { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the trace is to operate in time mode
        /// </summary>
        /// <remarks>
        /// If TimeMode is false (default), then the trace will operate in frequency mode.
        /// This means that the XAxis setting will be ignored and the RxFrequencyRange_kHz will be used instead.
        /// If TimeMode is true, then the trace will operate in time mode.
        /// This means that the XAxis setting will be used and the RxFrequencyRange_kHz will be ignored.
        /// Note: Only applies to ShellTest trace and not other measurement types
        /// </remarks>
        public bool? TimeMode { get; set; }

        /// <summary>
        ///  Gets or sets the name of the tx product under test.
        /// </summary>
        public string ProductName { get; set; }


        /// <summary>
        /// Gets or sets the name of the rx band under test.
        /// </summary>
        public string RxBandName { get; set; }

        /// <summary>
        /// Gets or sets the frequency range in kHz.
        /// </summary>
        /// <remarks>
        /// Ignore frequencyRange_kHz for Transmission and PIM. TX frequency range will be determined by Tx1 and Tx2 frequency range.
        /// </remarks>
        public Range FrequencyRange_kHz { get; set; }

        /// <summary>
        /// Gets or sets the Tx-1 Frequency Range in kHz.
        /// </summary>
        /// <remarks>
        /// Schema Validation: MANDATORY_KEY
        /// If Tx1FrequencyRange_kHz is included then Tx2RangeFrequency_kHz is required.
        /// </remarks>
        public Range Tx1FrequencyRange_kHz { get; set; }

        /// <summary>
        /// Gets or sets the Tx-2 Frequncy Range in kHz.
        /// </summary>
        /// <remarks>
        /// Schema Validation: MANDATORY_KEY
        /// If Tx1FrequencyRange_kHz is included then Tx2RangeFrequency_kHz is required.
        /// </remarks>
        public Range Tx2FrequencyRange_kHz { get; set; }

        /// <summary>
        /// Gets or sets the setpoint of target transmit power 1 in dBm
        /// </summary>
        /// <remarks>
        /// For TX-1. It is possilbe to set power level at start of signal on port 1.
        /// Assumptions added keeping in view current and possible future measurements
        /// </remarks>
        public double? Tx1PowerSetpoint_dBm { get; set; }

        /// <summary>
        /// Gets or sets the setpoint of target transmit power 2 in dBm
        /// </summary>
        /// <remarks>
        /// For TX-2. It is possilbe to set power level at start of signal on port 1.
        /// Assumptions added keeping in view current and possible future measurements
        /// </remarks>
        public double? Tx2PowerSetpoint_dBm { get; set; }

        /// <summary>
        /// Gets or sets the range of frequency measured
        /// </summary>
        /// <remarks>
        /// Range is checked when querying or retrieving data for a trace. It checks for overlaps with XAxis trace range.
        /// </remarks>
        public Range RxFrequencyRange_kHz { get; set; }

        /// <summary>
        /// Gets or sets the step size of the frequency measured, in kHz.
        /// </summary>
        /// <remarks>
        /// Schema Validation
        /// DEPENDENCY (TRANSMISSION and PIM) - The step size is ignored for Transmission and PIM measurements.
        /// The frequency step is calculated based on number of points desired for trace.
        /// Step size is determined by dividing the span (Range.End - Range.Start) by numPoints.
        /// Assumptions added.
        /// </remarks>
        public double? RxFrequencyStep_kHz { get; set; }

        /// <summary>
        /// Gets or sets the cable length in meters.
        /// </summary>
        public double? Range_m { get; set; }

        /// <summary>
        /// Gets or sets the velocity factor.
        /// </summary>
        /// <remarks>
        /// Schema Validation
        /// Velocity Factor can only be specified for DTF measurement
        /// Velocity Factor must be between 0 and 1.
        /// </remarks>
        public double? VelocityFactor { get; set; }

        /// <summary>
        /// Gets or sets the smith-chart cable loss in dB/m.
        /// </summary>
        /// <remarks>
        /// Schema Validation
        /// DEPENDENCY - The cable loss of the DTF is only accessible when the Group is set to 0.
        /// </remarks>
        public double? DTFCableLoss_dB_per_m { get; set; }

        /// <summary>
        /// Gets or set the amount of time the sweep is performed.
        /// </summary>
        /// <remarks>
        /// Schema Validation
        /// </remarks>
        public int? Duration_s { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the test takes a specified amount of time or is non-limited
        /// </summary>
        /// <remarks>
        /// if useDuration is true, then duration time is used to define the max time allowed for swept signal detection.
        /// if FALSE, duration is not used and measurement trigger will wait and timeout if a signal is not ever detected .
        /// </remarks>
        public bool? UseDuration { get; set; }

        /// <summary>
        /// Gets or sets the number of points (i.e. grid points in x-axis) for trace.
        /// </summary>
        public int? NumPoints { get; set; }

        /// <summary>
        /// Gets or sets the x-axis type.
        /// </summary>
        public Axis XAxis { get; set; }

        /// <summary>
        /// Gets or sets the y-axis type.
        /// </summary>
        public Axis YAxis { get; set; }

        /// <summary>
        /// Gets or sets the trace hold function.
        /// </summary>
        public HoldFunction? HoldFunction { get; set; }

        /// <summary>
        /// Gets or sets the math expression applied to the result trace.
        /// </summary>
        /// <remarks>
        /// The trace math expression includes a term for "trace"
        /// to refer to the original result trace, operator terms
        /// "+", "-", "*", "/", "10log", "log10", "db2mag", "mag2db",
        /// "deg2rad", "rad2deg", symbol term "s"
        /// for the frequency step size in Hz, and a function
        /// on trace, regardless of the original x-axis scale range.
        /// The result of the math expression will populate the
        /// result XY data.
        /// Trace Math Expression Examples:
        /// trace                  (normal view)
        /// 20*log10(trace)        (mag and log)
        /// 10*log10(trace/100)        (divide 100 watts mag2db)
        /// 10*log10(trace/(50/sqrt(2.0))^2) (divided by 50 ohm RMS signal voltage)
        /// </remarks>
        public string TraceMath { get; set; }

        /// <summary>
        /// Gets or sets any user defined string tags to assist in later retrieval and queries of traces.
        /// </summary>
        /// <remarks>
        /// These tags will also be added to exported data of this result trace.
        /// </remarks>
        public IList<string> Tags { get; set; }

        /// <summary>
        /// Gets or sets the list of trace limit settings.
        /// </summary>
        /// <remarks>
        /// Max number of trace limits, 6
        /// </remarks>
        public IList<TraceLimit> TraceLimits { get; set; }

        /// <summary>
        /// Gets or sets the list of trace marker settings.
        /// </summary>
        /// <remarks>
        /// Max number of trace markers, 6
        /// </remarks>
        public IList<Marker> Markers { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the trace is valid; a trace sent with false is
        /// refused.
        /// </summary>
        public bool? IsValid { get; set; }

        /// <summary>
        /// Gets or sets the position of the first RF port in the instrument's port list (0-based).
        /// </summary>
        public int? Port1Index { get; set; }

        /// <summary>
        /// Gets or sets the position of the second RF port in the instrument's port list (0-based).
        /// </summary>
        public int? Port2Index { get; set; }

        /// <summary>
        /// Gets or sets the colour the trace is drawn in.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Gets or sets the offset added to the trace's results, in dB.
        /// </summary>
        public double? Offset_dB { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the trace is enabled (shown on the plot).
        /// </summary>
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// Contains the configuration of a trace limit.
    /// </summary>
    public class TraceLimit
    {
        /// <summary>
        /// Gets or sets the limit settings.
        /// </summary>
        public Limit Limit { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the trace limit is enabled.
        /// </summary>
        public bool? Enabled { get; set; }

        /// <summary>
        /// Gets or sets the version of the limit that the trace is to use, in the form
        /// "major[.minor...]" (e.g. "2" or "1.3").
        /// </summary>
        public string LimitVersion { get; set; }
    }
}
