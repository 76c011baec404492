/*
 * Models one measurement trace from raw instrument data to drawn plot. Data from an attached
 * source enters an input buffer and passes through processing stages chosen by measurement type,
 * instrument and X axis, then an offset, formatting, an optional max/min hold and optional trace
 * math against a memory copy or another trace. The result is drawn as OxyPlot line series. Set and
 * several property setters rewire these stages and push the current buffer values through again.
 * Each output update refreshes markers, limit results, power measurements, maxima/minima and a
 * dynamic audio tone, and limits and power results are drawn through a PlotDecorator only while
 * the trace is selected. Many changes end in FireUpdateSources so listeners can reconfigure
 * acquisition.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using GalaSoft.MvvmLight;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.Extensions;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.SpectralAnalysis.Processing;
using Gardezo.SpectralAnalysis.Processing.Functions;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyShared.Plotting;
using Gardezo.UnifyShared.Sources;
using Gardezo.UnifyShared.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Models
{
    public class TraceModel : ObservableObject, IDisposable
	{
        /// <summary>
        /// Y display units offered for each measurement type. ReturnLoss has the widest choice at
        /// six units, while CableLoss and Transmission allow only dB and Mag. The eight keys match
        /// the eight types that SetupSignalProcessingAndFormatPipeline accepts.
        /// </summary>
        public static readonly Dictionary<MeasurementType, List<Unit>> Formats = new Dictionary<MeasurementType, List<Unit>>()
		{
			{ MeasurementType.ReturnLoss, new List<Unit>() { Unit.dB, Unit.VSWR, Unit.Mag, Unit.rad, Unit.CX, Unit.deg } },
			{ MeasurementType.DTF, new List<Unit>() { Unit.dB, Unit.VSWR, Unit.Mag } },
			{ MeasurementType.CableLoss, new List<Unit>() { Unit.dB, Unit.Mag } },
			{ MeasurementType.Transmission, new List<Unit>() { Unit.dB, Unit.Mag } },
			{ MeasurementType.Spectrum, new List<Unit>() { Unit.dBm, Unit.DBMHZ } },
			{ MeasurementType.PIM, new List<Unit>() { Unit.dBm, Unit.dBc } },
			{ MeasurementType.DTP, new List<Unit>() { Unit.dBm, Unit.dBc } },
			{ MeasurementType.PIMFinder, new List<Unit>() { Unit.dBm, Unit.DBMHZ } }
		};

		/// <summary>
		/// VSWR bounds: the format function limits VSWR output to 1..100, and ValidateLimitResults
		/// rejects converted VSWR limits outside the same range.
		/// </summary>
		const double MIN_VSWR = 1;
		const double MAX_VSWR = 100;
		const double DEFAULT_IF_BANDWIDTH_kHz = 15;
		/// <summary>
		/// Point capacity given to the value-over-time stage that builds time-mode traces;
		/// OnLowMemory trims it further when memory runs short.
		/// </summary>
		const int MAX_TIME_TRACE_POINTS = 6000;
        /// <summary>
        /// Processing stages. SetupSignalProcessingAndFormatPipeline links a subset of them between
        /// the input and processed buffers, depending on Type, InstrumentType1 and XAxis.
        /// </summary>
        private PeriodogramFunction m_periodogramFunction;
		private PowFunction m_freqDomainCableLossFunction;
		private CableLossFunction m_timeDomainCableLossFunction;
		private ValueOverTimeFunction m_singlePointTimeTraceFunction;
		private FormatFunction m_formatFunction;
		/// <summary>
		/// Hold and math operators are created once and picked by key. Enabling hold or math
		/// therefore only reconnects Source links.
		/// </summary>
		private Dictionary<TraceHoldFunction, HoldFunction> m_holdFunctions;
        private Dictionary<TraceMathOperation, BinaryOperator> m_mathFunctions;
		/// <summary>
		/// Bounds of the dynamic audio tone. CalculateDynamicAudioFrequency maps a reading onto
		/// 300–2000 Hz on a logarithmic scale.
		/// </summary>
		const double AUDIO_MIN_TONE_FREQUENCY_HZ = 300;
		const double AUDIO_MAX_TONE_FREQUENCY_HZ = 2000;

		/// <summary>
		/// Buffers between the pipeline stages. Input holds source data, processed holds data after
		/// type-specific processing and offset, output holds formatted and optionally held data,
		/// memory holds a frozen copy, and math holds what is drawn. Each raises Next when a value
		/// is pushed, which drives OnNextInput or OnNextOutput.
		/// </summary>
		private Buffer<TraceData> m_inputBuffer = new Buffer<TraceData>();
		private Buffer<TraceData> m_processedBuffer = new Buffer<TraceData>();
		private Buffer<TraceData> m_outputBuffer = new Buffer<TraceData>();
		private Buffer<TraceData> m_memoryBuffer = new Buffer<TraceData>();
		private Buffer<TraceData> m_mathBuffer = new Buffer<TraceData>();

		public event EventHandler<Platform.EventArgs<PowerMeasurementModel>> PowerMeasurementAdded;
		public event EventHandler<Platform.EventArgs<PowerMeasurementModel>> PowerMeasurementRemoved;
		public event EventHandler<Platform.EventArgs<MarkerModel>> MarkerAdded;
		public event EventHandler<Platform.EventArgs<MarkerModel>> MarkerRemoved;
		public event System.EventHandler UpdateSources;
		public event EventHandler TagsChanged;

		private OffsetFunction m_offsetFuntion;
        private OffsetType m_offsetType;
        private double m_offset_dB;
        /// <summary>
        /// Points that arrived in the latest math-buffer update. UpdateLimitResult can judge live
        /// PIMFinder limits against only these instead of the whole series.
        /// </summary>
        private List<PointD> m_newPoints = new List<PointD>();

        private TraceHoldFunction m_holdFunction;

        public TraceModel(ChannelModel channel, PortModel port1, PortModel port2)
            : this(channel, ConfigurationManager.NewId(), port1, port2)
        {
        }

		private bool m_isVisible = true;
        private int m_group = -1;
        private bool m_holdEnabled = false;
        
        public Range RxRange_kHz { get; private set; } = Gardezo.Platform.Range.Empty;
		public Range TxRange1_kHz { get; private set; } = Gardezo.Platform.Range.Empty;
		public Range TxRange2_kHz { get; private set; } = Gardezo.Platform.Range.Empty;
		/// <summary>
		/// Held true while the XAxis setter rebuilds the pipeline, so OnOutputError stops the mode
		/// without posting a sweep-failure notification for errors raised during the rebuild.
		/// </summary>
		private bool m_updatingXAxis = false;
		public Product Product { get; private set; } = Product.ByName("IM3L");
		public double PowerSetpoint1_dBm { get; private set; } = 43;
		public double PowerSetpoint2_dBm { get; private set; } = 43;
		private double m_rxSweepStep_kHz = 1000;
        private double m_dtfVelocityFactor = 0.82;
        private double m_dtfCableLoss_dB_per_m = 0;
        private double m_dtfRange_m = 100;
		private int m_duration_ms = 30000;
		private bool m_useDuration = false;
		private List<LimitResult> m_limitResults = new List<LimitResult>();
		private List<PowerMeasurementResult> m_powerMeasurementResults = new List<PowerMeasurementResult>();
		private bool m_memoryEnabled = false;
        private bool m_dataIsSideLoaded = false;
        private bool m_memoryIsSideLoaded = false;
        private List<Notification> m_traceMathWarnings = new List<Notification>();
		private bool m_isLimitsVisible = true;
		private bool m_isPowerMonitorVisible = false;
		private bool m_powerMeasurementsEnabled = true;
		private List<Notification> m_limitWarnings = new List<Notification>();
        
		private List<PowerMeasurementModel> m_powerMeasurements = new List<PowerMeasurementModel>();
		private List<MarkerModel> m_markers = new List<MarkerModel>();

		/// <summary>
		/// Sweep progress reported by the attached source; null when no source is running.
		/// </summary>
		private double? m_progress = null;

		/// <summary>
		/// Construction order matters. Stages and series exist before Set runs, and both ports are
		/// assigned before Set so Cal can be looked up; null ports throw. Range_kHz is assigned
		/// before NumPoints so the centre, span and step are derived from the 54000–4100000 kHz
		/// default. Buffer events are hooked only after this setup.
		/// </summary>
		public TraceModel(ChannelModel channel, string id, PortModel port1, PortModel port2)
		{
			Channel = channel;
			Id = id;

			Tags = new ObservableCollection<string>();
			// Edits to the trace's own tags raise both Tags and TagsChanged. Port tags are hooked
			// in the port setters and raise only TagsChanged.
			Tags.CollectionChanged += OnTagsChanged;

			// Periodogram stage used on the DTF path. It is configured with the velocity factor, a
			// Hann window and a maximum distance of DTFRange_m.
			m_periodogramFunction = new PeriodogramFunction(DataType.RETURN_LOSS, DTFVelocityFactor)
            {            
				Window = WindowFunction.HANN,
				MaxDist_m = DTFRange_m
			};

			m_freqDomainCableLossFunction = new PowFunction(0.5, MeasurementType.CableLoss);
			m_timeDomainCableLossFunction = new CableLossFunction();
            m_singlePointTimeTraceFunction = new ValueOverTimeFunction(MAX_TIME_TRACE_POINTS);

            m_formatFunction = new FormatFunction(new Dictionary<Unit, Range>()
			{
				{ Unit.VSWR, new Range(MIN_VSWR, MAX_VSWR) }
			});
			m_holdFunctions = new Dictionary<TraceHoldFunction, HoldFunction>();
			m_holdFunctions[TraceHoldFunction.Max] = new MaxHoldFunction();
			m_holdFunctions[TraceHoldFunction.Min] = new MinHoldFunction();
			m_mathFunctions = new Dictionary<TraceMathOperation, BinaryOperator>();
			m_mathFunctions[TraceMathOperation.Add] = new AdditionFunction();
			m_mathFunctions[TraceMathOperation.Subtract] = new SubtractionFunction();
            m_offsetFuntion = new OffsetFunction();

			// Both series thin their points with TwoPointsPerPixelDecimator. The shadow series
			// draws the memory trace dotted, in the same colour as the live trace.
			m_series = new LineSeries()
			{
    			Decimator = (i, o) => TwoPointsPerPixelDecimator(i, o),
				Color = m_traceColour
			};
			m_shadowSeries = new LineSeries()
			{
				Decimator = (i, o) => TwoPointsPerPixelDecimator(i, o),
				Color = m_traceColour,
				LineStyle = LineStyle.Dot
			};

			Maxima = new List<DataPoint>();
			Minima = new List<DataPoint>();

			Markers = new ReadOnlyCollection<MarkerModel>(m_markers);
			PowerMeasurements = new ReadOnlyCollection<PowerMeasurementModel>(m_powerMeasurements);

            Port1 = port1 ?? throw new ArgumentNullException(nameof(port1));
            Port2 = port2 ?? throw new ArgumentNullException(nameof(port2));
            
            // m_group starts at -1, so this first assignment claims group 0 from the mode and
            // releases nothing.
            Group = 0;
            
            // Initial configuration: an IVA return-loss trace in dB, with both power setpoints at
            // 43 dBm.
            Set(InstrumentType.IVA, MeasurementType.ReturnLoss, Unit.dB, null, false, null, null, null, null, null, null, null, 
                43, 43);

            // Range_kHz is set before NumPoints because the NumPoints setter derives centre, span
            // and step from it. With 201 points the step is 4046000 / 200 = 20230 kHz.
            Range_kHz = new Range(54000, 4100000);
			NumPoints = 201;
            // Fixed tail of the chain: format → output → math. SetupTraceHoldPipeline and
            // SetupMathPipeline replace these links later. Output, memory and math buffers all
            // report to OnNextOutput, which tells them apart by sender.
            m_outputBuffer.Source = m_formatFunction;
			m_mathBuffer.Source = m_outputBuffer;
            m_inputBuffer.Next += OnNextInput;
            m_outputBuffer.Next += OnNextOutput;
			m_memoryBuffer.Next += OnNextOutput;
			m_mathBuffer.Next += OnNextOutput;
			m_outputBuffer.Error += OnOutputError;
            // Dispose removes the app state, limit, mode, channel, trace-list and memory-manager
            // subscriptions made here.
            Channel.Mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
            Channel.Mode.UserState.LimitPropertyChanged += OnLimitPropertyChanged;
            Channel.Mode.PropertyChanged += OnModePropertyChanged;
            Channel.PropertyChanged += OnChannelPropertyChanged;
			AppResources.MemoryManager.LowMemory += OnLowMemory;
			// The option created here sits at index 0. OnTraceRemoved falls back to that index
			// when it resets the selection.
			m_traceMath = new MathModel(this);
			m_traceMathOptions = new List<MathModel> { m_traceMath };
			TraceMathOptions = new ReadOnlyCollection<MathModel>(m_traceMathOptions);
			Channel.TraceAdded += OnTraceAdded;
			Channel.TraceRemoved += OnTraceRemoved;
		}

		/// <summary>
		/// Detach drops the source, and setting Plot to null removes both series from the plot.
		/// Replacing the warning lists with empty lists takes this trace's notifications out of the
		/// notification manager. Nulling the ports unhooks their events and releases them to the
		/// user state.
		/// </summary>
		public void Dispose()
		{
			AppResources.MemoryManager.LowMemory -= OnLowMemory;
			PlotDecorator?.Dispose();
			Detach();
			Plot = null;
			Channel.Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
			Channel.Mode.UserState.LimitPropertyChanged -= OnLimitPropertyChanged;
			Channel.Mode.PropertyChanged -= OnModePropertyChanged;
			Channel.PropertyChanged -= OnChannelPropertyChanged;
            LimitWarnings = new List<Notification>();
            TraceMathWarnings = new List<Notification>();
			Channel.TraceAdded -= OnTraceAdded;
			Channel.TraceRemoved -= OnTraceRemoved;
			Port1 = null;
			Port2 = null;
		}

		/// <summary>
		/// Applies a whole configuration in one call. Each changed setting is stored and its
		/// property name queued, and notifications are raised only after all settings and the
		/// pipeline are updated, so listeners never see a half-applied state. Flags collect
		/// follow-up work so a pipeline rebuild, limit revalidation or warning refresh runs once
		/// however many inputs changed. A null product or null ranges fall back to IM3L and
		/// Range.Empty.
		/// </summary>
		public void Set(InstrumentType instrumentType1, MeasurementType type, Unit format, string instrumentModel = null, bool timeMode = false, Product product = null, 
            string rxBand = null, string txBand1 = null, string txBand2 = null, Range rxRange_kHz = null, Range txRange1_kHz = null, Range txRange2_kHz = null, double powerSetpoint1_dBm = 43, 
            double powerSetpoint2_dBm = 43,
            double dtfCableLoss_dB_per_m = 0, double dtfRange_m = 100, double dtfVelocityFactor = 0.82,
            double? centerFrequency_MHz = null, double? frequency_MHz = null)
		{
            product = product ?? Product.ByName("IM3L");
            rxRange_kHz = rxRange_kHz ?? Gardezo.Platform.Range.Empty;
            txRange1_kHz = txRange1_kHz ?? Gardezo.Platform.Range.Empty;
            txRange2_kHz = txRange2_kHz ?? Gardezo.Platform.Range.Empty;

            // Names queued here are raised in order near the end. Duplicates such as NumPoints are
            // raised more than once.
            var notifyOfProperties = new List<string>();
			var plotDataToPreserve = false;
			var validatePlotData = false;
			var rxRangeChanged = false;
			TraceData inputToReplay = null;

			// A different instrument changes which DTF stages are linked, so the pipeline is
			// rebuilt later through plotDataToPreserve.
			if (InstrumentType1 != instrumentType1)
			{
				InstrumentType1 = instrumentType1;
				notifyOfProperties.Add("InstrumentType1");
				plotDataToPreserve = true;
			}

			if (InstrumentModel != instrumentModel)
			{
				InstrumentModel = instrumentModel;
				notifyOfProperties.Add("InstrumentModel");
			}
			
			if (Type != type || TimeMode != timeMode)
			{
                // Return loss, cable loss and DTF are all computed from the same input buffer
                // contents. Switching among these three saves the last input so it can be replayed
                // through the new pipeline at the end of Set.
                if ((Type == MeasurementType.ReturnLoss || Type == MeasurementType.CableLoss || Type == MeasurementType.DTF) &&
                    (type == MeasurementType.ReturnLoss || type == MeasurementType.CableLoss || type == MeasurementType.DTF))
				{
					inputToReplay = m_inputBuffer.Value;
				}

                Type = type;
                TimeMode = timeMode;
                notifyOfProperties.Add("Type");
				notifyOfProperties.Add("TimeMode");
                notifyOfProperties.Add("NumPoints");

                plotDataToPreserve = true;
				validatePlotData = true;
                
                // UpdateXAxis may change XAxis, whose setter rebuilds the pipeline and revalidates
                // limits. The input buffer then loses its source, so Attach is needed before new
                // data flows. Memory is switched off.
                UpdateXAxis();
				m_inputBuffer.Source = null;
				MemoryEnabled = false;
			}

			// A format change moves the series to a different Y axis key, revalidates limits in
			// the new unit, sets the format stage's Y unit and updates every marker's format.
			if (Format != format)
			{
                Format = format;
                notifyOfProperties.Add("Format");
				validatePlotData = true;
                UpdateYAxis();
                ValidateLimitResults();
                m_formatFunction.YUnit = format;
				foreach (var marker in Markers)
	            {
	                marker.Format = format;
	            }
			}

			if (Product != product)
			{
				Product = product;
				notifyOfProperties.Add("Product");
			}
			if (RxBand != rxBand)
			{
				RxBand = rxBand;
				notifyOfProperties.Add("RxBand");
			}
			// The Rx range is the frequency plot range for limit warnings when the instrument is
			// not an IVA, so a change here triggers UpdateLimitWarnings.
			if (RxRange_kHz != rxRange_kHz)
			{
				validatePlotData = true;
				RxRange_kHz = rxRange_kHz;
                notifyOfProperties.Add("RxRange_kHz");
				rxRangeChanged = true;
			}
			if (TxBand1 != txBand1)
			{
				TxBand1 = txBand1;
				notifyOfProperties.Add("TxBand1");
			}
			if (TxBand2 != txBand2)
			{
				TxBand2 = txBand2;
				notifyOfProperties.Add("TxBand2");
			}
			if (TxRange1_kHz != txRange1_kHz)
			{
				validatePlotData = true;
				TxRange1_kHz = txRange1_kHz;
                notifyOfProperties.Add("TxRange1_kHz");
			}
			if (TxRange2_kHz != txRange2_kHz)
			{
				validatePlotData = true;
				TxRange2_kHz = txRange2_kHz;
                notifyOfProperties.Add("TxRange2_kHz");
			}
			if (PowerSetpoint1_dBm != powerSetpoint1_dBm)
			{
				PowerSetpoint1_dBm = powerSetpoint1_dBm;
                notifyOfProperties.Add("PowerSetpoint1_dBm");

                // PlotDecorator keeps its own copy of each setpoint, so it is updated here when a
                // decorator exists.
                if (PlotDecorator != null)
                    PlotDecorator.PowerSetpoint1_dBm = powerSetpoint1_dBm;
			}
			if (PowerSetpoint2_dBm != powerSetpoint2_dBm)
			{
				PowerSetpoint2_dBm = powerSetpoint2_dBm;
                notifyOfProperties.Add("PowerSetpoint2_dBm");

                if (PlotDecorator != null)
					PlotDecorator.PowerSetpoint2_dBm = powerSetpoint2_dBm;
			}
            if (DTFRange_m != dtfRange_m)
            {
                DTFRange_m = dtfRange_m;
                notifyOfProperties.Add("DTFRange_m");

                // The DTFRange_m setter already updates the periodogram for the current Type. This
                // block repeats that for the requested type and marks the limit warnings for
                // refresh.
                if (type == MeasurementType.DTF || type == MeasurementType.DTP)
                {
                    notifyOfProperties.Add("NumPoints");
                    m_periodogramFunction.MaxDist_m = DTFRange_m;
                    rxRangeChanged = true;
                }
            }
            // A velocity factor set directly clears CableType, which otherwise holds the factor's
            // cable specification. DTF and DTP periodograms are reprocessed with the new factor.
            if (DTFVelocityFactor != dtfVelocityFactor)
            {
                m_dtfVelocityFactor = dtfVelocityFactor;
                m_periodogramFunction.VelocityFactor = m_dtfVelocityFactor;
                notifyOfProperties.Add("DTFVelocityFactor");

                CableType = null;

                if (type == MeasurementType.DTF || type == MeasurementType.DTP)
                {
                    notifyOfProperties.Add("NumPoints");
                    m_periodogramFunction.Process();
                }
            }
            if (DTFCableLoss_dB_per_m != dtfCableLoss_dB_per_m)
            {
                DTFCableLoss_dB_per_m = dtfCableLoss_dB_per_m;
                notifyOfProperties.Add("DTFCableLoss_dB_per_m");
            }

            // A given centre frequency becomes the centre of the centre/span entry; a given
            // frequency is the single measurement frequency of a time-mode trace.
            if (centerFrequency_MHz.HasValue)
            {
                // Only the stored centre changes here; Range_kHz is not recomputed. For example,
                // 1900 MHz stores 1900000 kHz.
                FrequencyCenter_kHz = centerFrequency_MHz.Value * 1000;
            }
            if (frequency_MHz.HasValue && TimeMode)
            {
                // The range collapses to zero span. For example, 900 MHz gives a range of
                // 900000–900000 kHz.
                Range_kHz = new Range(frequency_MHz.Value * 1000, frequency_MHz.Value * 1000);
            }

            // The pipeline is rebuilt for instrument, type or time-mode changes. A format change
            // alone keeps the existing chain, because its block already set the format stage's Y
            // unit.
            if (plotDataToPreserve)
            {
                SetupSignalProcessingAndFormatPipeline();
            }

			// Any change to type, format or a range can alter which limits are valid and where
			// they sit, so limits and power results are revalidated and the Y axis key is
			// reapplied.
			if (validatePlotData)
			{
				ValidateLimitResults();
                ValidatePowerMeasurementResults();
            	UpdateYAxis();
			}

			if (rxRangeChanged)
			{
				UpdateLimitWarnings();
			}

            foreach (var prop in notifyOfProperties)
            {
                RaisePropertyChanged(prop);
            }

			// Cal is looked up on every Set, after all settings are stored, because GetCal
			// receives this trace as now configured. Assigning Cal releases the previously held
			// cal.
			Cal = Channel.Mode.UserState.Calibration?.GetCal(this);

			FireUpdateSources();

			// The replay comes last, so the saved raw input flows through a fully wired pipeline
			// after listeners already know the new type.
			if (inputToReplay != null)
			{
				m_inputBuffer.OnNext(inputToReplay);
			}
		}

		public ChannelModel Channel { get; }

		public string Id { get; }

		/// <summary>
		/// Index drives Name, FullName, colour and subplot. A new index reapplies the palette
		/// colour, replacing any Color set before, and moves the series to the Y axis of the new
		/// subplot.
		/// </summary>
		public int Index
		{
			get { return m_index; }

			set
			{
				if (Set(ref m_index, value))
				{
                    RaisePropertyChanged("Name");
                    RaisePropertyChanged("FullName");
                    RaisePropertyChanged("TraceMath");
                    m_series.Color = m_traceColour;
					m_shadowSeries.Color = m_traceColour;
					UpdateYAxis();					
				}
			}
		}

		public bool IsVisible
		{
			get { return m_isVisible; }

			// The series visibility flags are changed through the main-thread dispatcher. The plot
			// is then redrawn without updating data.
			set
			{
				Set(ref m_isVisible, value);
				AppResources.MainThreadDispatcher.Invoke(() =>
				{
					m_series.IsVisible = m_isVisible;
					m_shadowSeries.IsVisible = m_isVisible;
					InvalidatePlot(updateData: false);
				});
			}
		}

        /// <summary>
        /// The mode lends groups out: the new group is taken with GetGroup before the previous one
        /// is released with ReleaseGroup. Negative values and repeated values are ignored, so a
        /// trace cannot return to -1. Group 0 is not tracked; higher groups log an event with the
        /// one-based number, so 2 logs Trace.Group.3.
        /// </summary>
        public int Group
        {
            get
            {
                return m_group;
            }

            set
            {
                if ((m_group != value) && (value >= 0))
                {
                    if (value > 0)
                    {
                        AppResources.Sentry.TrackEvent("Trace.Group." + (value + 1));
                    }

                    var previousValue = m_group;
                    m_group = value;
                    (Channel.Mode as ModeModel)?.GetGroup(m_group);
                    if (previousValue >= 0)
                    {
                        (Channel.Mode as ModeModel)?.ReleaseGroup(previousValue);
                    }

                    RaisePropertyChanged(nameof(Group));
                    FireUpdateSources();
                }
            }
        }

		/// <summary>
		/// One-based display name: Index 0 gives Tr1.
		/// </summary>
		public string Name => $"Tr{Index + 1}";

		/// <summary>
		/// The colour the trace (and its memory trace) is drawn in; a new index sets the index's colour.
		/// </summary>
		public OxyColor Color
		{
			get { return m_series.Color; }
			set
			{
				m_series.Color = value;
				m_shadowSeries.Color = value;
				RaisePropertyChanged(nameof(Color));
				InvalidatePlot(updateData: false);
			}
		}

        /// <summary>
        /// The mode name prefixes the trace name, as in "&lt;mode&gt; - Tr2"; UpdateLimitWarnings
        /// uses it to say which trace a warning belongs to.
        /// </summary>
        public string FullName => Channel.Mode.Name + " - " + Name;
		public ObservableCollection<string> Tags { get; private set; }

        #region Settable Properties

		public InstrumentType InstrumentType1 { get; private set; }
		/// <summary>
		/// A second instrument, always an IVA, is reported for Transmission, and for PIMFinder when
		/// the first instrument is an IVA; otherwise null.
		/// </summary>
		public InstrumentType? InstrumentType2
		{
			get
			{
				return Type == MeasurementType.Transmission || (InstrumentType1 == InstrumentType.IVA && Type == MeasurementType.PIMFinder) ? InstrumentType.IVA : (InstrumentType?) null;
			}
		}
		public string InstrumentModel { get; private set; }
		public MeasurementType Type { get; private set; }
		public bool TimeMode { get; private set; }
		/// <summary>
		/// The sign is applied when the offset stage is given its value. For example, Offset_dB 3
		/// with OffsetType Minus gives the stage -3 dB. Both setters push the signed value, so the
		/// order of assignment does not matter.
		/// </summary>
		public OffsetType OffsetType
		{
			get
			{
				return m_offsetType;
			}
			set
			{
				if (Set(ref m_offsetType, value))
				{
					m_offsetFuntion.Offset_dB = m_offsetType == OffsetType.Minus ? -m_offset_dB : m_offset_dB; 
				}
			}
		}
		public double Offset_dB
		{
			get
			{
				return m_offset_dB;
			}
			set
			{
				if (Set(ref m_offset_dB, value))
				{
					m_offsetFuntion.Offset_dB = m_offsetType == OffsetType.Minus ? -m_offset_dB : m_offset_dB;
				}
			}
		}
        /// <summary>
        /// Rebuilds the chain between the input buffer and the processed buffer. CableLoss inserts
        /// the power stage, DTF on an IVA inserts the periodogram then time-domain cable loss, and
        /// the other supported types pass straight through. A time axis adds the value-over-time
        /// stage, and the offset stage always comes last before the processed buffer, which feeds
        /// the format stage.
        /// </summary>
        private void SetupSignalProcessingAndFormatPipeline()
        {
            // This clears and resets all functions in the input to display pipeline.
			// Before clearing all functions, make sure to break their desendants connections
			// otherwise the process function of the source could be called resetting and
			// destroying data that the desendants rely on.
			m_periodogramFunction.Source = null;
			m_freqDomainCableLossFunction.Source = null;
			m_timeDomainCableLossFunction.Source = null;
			m_singlePointTimeTraceFunction.Source = null;
            m_offsetFuntion.Source = null;
			m_formatFunction.Source = null;
			IObservable<TraceData> source = m_inputBuffer;
            switch (Type)
            {
                case MeasurementType.ReturnLoss:
                case MeasurementType.Spectrum:
                case MeasurementType.Transmission:
                case MeasurementType.PIM:
                case MeasurementType.DTP:
                case MeasurementType.PIMFinder:
                    break;
                case MeasurementType.CableLoss:
					m_freqDomainCableLossFunction.Source = source;
					source = m_freqDomainCableLossFunction;
                    break;
                case MeasurementType.DTF:
					// DTF from other instrument types is not transformed here and goes straight to
					// the offset stage.
					if (InstrumentType1 == InstrumentType.IVA)
					{
						m_periodogramFunction.Source = source;
						m_timeDomainCableLossFunction.Source = m_periodogramFunction;
						source = m_timeDomainCableLossFunction;
					}
					break;
				default:
                    // Only the eight types listed above are accepted; any other Type throws here,
                    // during Set or an XAxis change.
                    throw new Exception($"Unsupported measurement type: {Type}");
            }
            if (XAxis == XAxisType.Time)
            {
				m_singlePointTimeTraceFunction.Source = source;
                source = m_singlePointTimeTraceFunction;
			}

            // The offset is applied after type processing and time tracing, so in time mode it
            // shifts the recorded values rather than the raw input.
            m_offsetFuntion.Source = source;
            source = m_offsetFuntion;
            m_processedBuffer.Source = source;
			m_formatFunction.SetUnits(XAxisUnit, Format);
            m_formatFunction.Source = m_processedBuffer;
        }

		/// <summary>
		/// Turning hold on or off rewires the output buffer's source. A change of HoldFunction
		/// rewires only while hold is on.
		/// </summary>
		public bool HoldEnabled
		{
			get { return m_holdEnabled; }
			set
			{
				if (Set(ref m_holdEnabled, value))
				{
					SetupTraceHoldPipeline();
				}
			}
		}

		public TraceHoldFunction HoldFunction
		{
			get { return m_holdFunction; }
			set
			{
				if (Set(ref m_holdFunction, value) && HoldEnabled)
				{
					SetupTraceHoldPipeline();
				}
			}
		}

		/// <summary>
		/// All hold stages are disconnected first, so only the selected one listens to the format
		/// stage. With hold on, formatted data passes through the max or min hold into the output
		/// buffer; with hold off, the output reads the format stage directly.
		/// </summary>
		private void SetupTraceHoldPipeline()
		{
			m_outputBuffer.Source = null;
			foreach (var function in m_holdFunctions.Values)
			{
				function.Source = null;
			}
			if (HoldEnabled)
			{
				AppResources.Sentry.TrackEvent("Trace.Hold." + HoldFunction);
				var holdFunction = m_holdFunctions[m_holdFunction];
				holdFunction.Source = m_formatFunction;
				m_outputBuffer.Source = holdFunction;
			}
			else
			{
				AppResources.Sentry.TrackEvent("Trace.Hold.Off");
				m_outputBuffer.Source = m_formatFunction;
			}
		}

		/// <summary>
		/// DTF and DTP always plot against distance, even in time mode. Otherwise time mode gives a
		/// time axis and turns hold off, and everything else plots against frequency.
		/// </summary>
		private void UpdateXAxis()
		{
			if (Type == MeasurementType.DTF || Type == MeasurementType.DTP)
            {
                XAxis = XAxisType.Distance;
            }
            else if (TimeMode)
			{
				XAxis = XAxisType.Time;
				HoldEnabled = false;
			}
			else
            {
                XAxis = XAxisType.Frequency;
            }
		}

        /// <summary>
        /// The unit comes from the app settings for the current axis kind. A null XAxis matches no
        /// case and throws.
        /// </summary>
        public Unit XAxisUnit
        {
            get
            {
                switch (XAxis)
                {
                    case XAxisType.Distance:
                        return Channel.Mode.AppState.DistanceUnit;
                    case XAxisType.Frequency:
                        return Channel.Mode.AppState.FrequencyUnit;
                    case XAxisType.Time:
                        return Channel.Mode.AppState.TimeUnit;
                }
                throw new ArgumentOutOfRangeException($"Unknown XAxisType: {XAxis.ToString()}");
            }
        }

        public Unit Format { get; private set; }

        #endregion

        #region Subplot

        /// <summary>
        /// Traces are spread over the subplots by index. With 2 subplots, Tr1 and Tr3 use subplot
        /// 0, and Tr2 and Tr4 use subplot 1.
        /// </summary>
        public int Subplot => Index % Channel.Subplots;

        /// <summary>
        /// Traces in the same subplot with the same format share a Y axis. For example, format dB
        /// in subplot 1 gives the key "dB1".
        /// </summary>
        public string YAxisKey => $"{Format}{Subplot}";

		/// <summary>
		/// Power measurement results are unbound and rebound so their annotations attach to the new
		/// Y axis key.
		/// </summary>
		private void UpdateYAxis()
        {
            var key = YAxisKey;
            if (PlotDecorator != null)
            {
                PlotDecorator.YAxisKey = key;
                foreach (var result in PowerMeasurementResults)
                {
                    PlotDecorator.UnbindPowerMeasurementResult(result);
                    PlotDecorator.BindPowerMeasurementResult(result);
                }
            }
            m_series.YAxisKey = key;
            m_shadowSeries.YAxisKey = key;
        }

        #endregion

        #region Axis

        /// <summary>
        /// Changing the axis kind updates every marker, the series axis keys and limit and power
        /// validity, then rebuilds the processing chain, because a time axis adds a stage. While
        /// this runs, m_updatingXAxis keeps OnOutputError from posting a notification.
        /// </summary>
        public XAxisType? XAxis
        {
            get
            {
                return m_xAxis;
            }
            set
            {
                if (Set(ref m_xAxis, value))
                {
                    m_updatingXAxis = true;
                    foreach (var marker in Markers)
                    {
                        marker.XAxis = XAxis;
                        marker.XUnit = XAxisUnit;
                    }
                    var key = XAxis.ToString();
                    m_series.XAxisKey = key;
                    m_shadowSeries.XAxisKey = key;
                    ValidateLimitResults();
                    ValidatePowerMeasurementResults();
                    SetupSignalProcessingAndFormatPipeline();
                    RaisePropertyChanged(nameof(XAxisUnit));
                    m_updatingXAxis = false;
                }
            }
        }
        #endregion

        #region Calibration

        LineSeries m_series;
        LineSeries m_shadowSeries;
        int m_index;
		XAxisType? m_xAxis;
		Platform.Calibration.CableSpecification m_cableSpecification;
		Cal m_cal;
		PortModel m_port1;
		PortModel m_port2;
		PreampMode m_preampMode;
        /// <summary>
        /// Colour from the palette by index, wrapping when there are more traces than colours. It
        /// is recomputed on each read, so a theme change that swaps the palette shows on the next
        /// read.
        /// </summary>
        private OxyColor m_traceColour => OxyColor.Parse(AppResources.TraceColors[m_index % AppResources.TraceColors.Length]);

        /// <summary>
        /// A held cal is handed back with ReleaseCal before the new value is stored.
        /// </summary>
        public Cal Cal
		{
			get { return m_cal; }
			private set
			{
				if (m_cal != null)
				{
					Channel.Mode.UserState.Calibration.ReleaseCal(m_cal);
				}
				Set(ref m_cal, value);
			}
		}

		/// <summary>
		/// Age of the calibration, recomputed on each new input. It is null when the cal is not
		/// valid or has no date.
		/// </summary>
		public TimeSpan? Calibrated { get; private set; }

		/// <summary>
		/// Swapping a port unhooks and releases the old one, then refreshes Cal for the new port
		/// pair. It hooks the new port and raises DeviceChanged at once, so listeners pick up the
		/// new device without waiting for a device event. TagsChanged and UpdateSources follow.
		/// </summary>
		public PortModel Port1
		{
			get { return m_port1; }
            set
			{
				if (m_port1 != value)
				{
					if (m_port1 != null)
					{
                        m_port1.DeviceChanged -= OnDeviceChanged;
                        m_port1.Tags.CollectionChanged -= OnTagsChanged;
						Channel.Mode.UserState.ReleasePort(m_port1);
					}
					m_port1 = value;
					Cal = Channel.Mode.UserState.Calibration?.GetCal(this);
					if (m_port1 != null)
					{
                        m_port1.DeviceChanged += OnDeviceChanged;
                        DeviceChanged?.Invoke(this, System.EventArgs.Empty);
                        m_port1.Tags.CollectionChanged += OnTagsChanged;
                    }
                    OnTagsChanged(this, System.EventArgs.Empty);
					FireUpdateSources();
					RaisePropertyChanged(nameof(Port1));
				}
			}
		}

		/// <summary>
		/// Same sequence as Port1, for the second port.
		/// </summary>
		public PortModel Port2
        {
			get { return m_port2; }
            set
            {
                if (m_port2 != value)
                {
                    if (m_port2 != null)
                    {
                        m_port2.DeviceChanged -= OnDeviceChanged;
                        m_port2.Tags.CollectionChanged -= OnTagsChanged;
                        Channel.Mode.UserState.ReleasePort(m_port2);
                    }
					m_port2 = value;
                    Cal = Channel.Mode.UserState.Calibration?.GetCal(this);
                    if (m_port2 != null)
                    {
                        m_port2.DeviceChanged += OnDeviceChanged;
                        DeviceChanged?.Invoke(this, System.EventArgs.Empty);
                        m_port2.Tags.CollectionChanged += OnTagsChanged;
                    }
                    OnTagsChanged(this, System.EventArgs.Empty);
                    FireUpdateSources();
					RaisePropertyChanged(nameof(Port2));
				}
			}
		}

        /// <summary>
        /// Raised when either port is replaced and when a port reports a device change.
        /// </summary>
        public event EventHandler DeviceChanged;

        private void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
        {
            DeviceChanged?.Invoke(this, System.EventArgs.Empty);
        }

		public PreampMode PreampMode
        {
			get { return m_preampMode; }
			set
			{
				if (Set(ref m_preampMode, value))
				{
					FireUpdateSources();
				}
			}
		}
        public double DTFVelocityFactor
        {
            get
            {
                return m_dtfVelocityFactor;
            }
        }
        #endregion

        #region DTF

        /// <summary>
        /// Loss per metre applied by the time-domain cable loss stage. The value is pushed into
        /// that stage and reprocessed only for DTF traces; other types only store it.
        /// </summary>
        public double DTFCableLoss_dB_per_m
        {
            get
            {
                return m_dtfCableLoss_dB_per_m;
            }
            private set
            {
                var clampedValue = Math.Max(0, Math.Min(MAX_VSWR, value));
                if (Set(ref m_dtfCableLoss_dB_per_m, clampedValue))
                {
                    if (Type == MeasurementType.DTF)
                    {
                        m_timeDomainCableLossFunction.CableLoss_dB_per_m = clampedValue;
                        m_timeDomainCableLossFunction.Process();
                    }
                }
            }
        }

        /// <summary>
        /// Distance span for DTF and DTP. It limits the periodogram output, feeds DTFNumPoints and
        /// sets the distance range used for limit warnings.
        /// </summary>
        public double DTFRange_m
        {
            get
            {
                return m_dtfRange_m;
            }
            private set
            {
                if (Set(ref m_dtfRange_m, value))
                {
                    if (Type == MeasurementType.DTF || Type == MeasurementType.DTP)
                    {
                        RaisePropertyChanged(nameof(NumPoints));
                        m_periodogramFunction.MaxDist_m = DTFRange_m;
                        UpdateLimitWarnings();
                    }
                }
            }
        }

        /// <summary>
        /// Choosing a cable by Id takes its velocity factor and, when a frequency range exists, the
        /// attenuation at the range's centre frequency. For example, 1000000–2000000 kHz evaluates
        /// the cable at 1500000 kHz. An empty or null value only forgets the specification and
        /// keeps the current factor and loss. First throws when no specification has the given Id.
        /// </summary>
        public string CableType
        {
            get
            {
                return m_cableSpecification?.Id;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
					if (m_cableSpecification != null)
					{
						m_cableSpecification = null;
                    	RaisePropertyChanged(nameof(CableType));
					}
                }
                else
                {
                    if (m_cableSpecification == null || m_cableSpecification.Id != value)
                    {
                        m_cableSpecification = CableSpecification.All.First(c => c.Id == value);
                        Set(nameof(DTFVelocityFactor), ref m_dtfVelocityFactor, m_cableSpecification.VelocityFactor);

                        m_periodogramFunction.VelocityFactor = m_dtfVelocityFactor;
                        if (Type == MeasurementType.DTF || Type == MeasurementType.DTP)
                        {
                            m_periodogramFunction.Process();
                        }

                        if (!Range.IsNullOrEmpty(m_range_kHz))
                        {
                            DTFCableLoss_dB_per_m = m_cableSpecification.CalculateAttenuation((m_range_kHz.Start + m_range_kHz.End) / 2);
                        }

                        RaisePropertyChanged(nameof(CableType));
                    }
                }
            }
        }

        /// <summary>
        /// DTF point count follows from the distance resolution. Example: velocity factor 0.82 and
        /// range 100 m give 150 × 0.82 / 120 × 1000 = 1025 kHz per point. A span of 4046000 kHz
        /// then needs ceil(3947.3) + 1 = 3949 points.
        /// </summary>
        private int DTFNumPoints
        {
            get
            {
                double runwayLength_m = 20;
                double frequencyResolution_kHz = 150 * DTFVelocityFactor / (DTFRange_m + runwayLength_m) * 1000;
                return ((int) Math.Ceiling(Range_kHz.Span / frequencyResolution_kHz)) + 1;
            }
        }

        public string DTFWindow
        {
            get
            {
                return m_periodogramFunction.Window.ToString();
            }
        }
        #endregion

        #region Points, Monitor, Traffic, & Limit Settings

        Range m_range_kHz;
		bool m_centerSpanMode = false;
        double m_frequencySpan_kHz;
        double m_centerFrequency_kHz;
		double m_step_kHz;
        int m_numPoints = 0;

        /// <summary>
        /// For DTF, a new range moves the centre frequency used for cable attenuation and changes
        /// DTFNumPoints. Every change re-notifies sources and rechecks limit warnings against the
        /// new frequency range.
        /// </summary>
        public Range Range_kHz
		{
			get { return m_range_kHz; }
			set
			{
				if (Set(ref m_range_kHz, value))
                {
                    if (Type == MeasurementType.DTF)
                    {
                        if (m_cableSpecification != null)
                        {
                            var centerFreq_kHz = (m_range_kHz.Start + m_range_kHz.End) / 2;
                            DTFCableLoss_dB_per_m = m_cableSpecification.CalculateAttenuation(centerFreq_kHz);
                        }
                        RaisePropertyChanged(nameof(NumPoints));
                    }
					FireUpdateSources();
                    UpdateLimitWarnings();
                }
			}
		}

        /// <summary>
        /// These centre/span/step values are only stored here. The NumPoints setter recomputes them
        /// from Range_kHz unless CenterSpanMode is on.
        /// </summary>
        public bool CenterSpanMode
        {
            get { return m_centerSpanMode; }
            set { Set(ref m_centerSpanMode, value); }
        }

        public double FrequencySpan_kHz
        {
            get { return m_frequencySpan_kHz; }
            set { Set(ref m_frequencySpan_kHz, value); }
        }

        public double FrequencyCenter_kHz
        {
            get { return m_centerFrequency_kHz; }
            set { Set(ref m_centerFrequency_kHz, value); }
        }

        public double FrequencyStep_kHz
        {
            get { return m_step_kHz; }
            set { Set(ref m_step_kHz, value); }
        }

        /// <summary>
        /// Returns the X span covering both the live and memory points. When neither series has
        /// points, both ends are NaN.
        /// </summary>
        public Range XDataRange
        {
            get
            {
                var plotDataExists = m_series.Points.Count > 0;
                var memoryDataExists = m_shadowSeries.Points.Count > 0;
                if (plotDataExists && memoryDataExists)
                {
                    return new Range(Math.Min(m_series.MinX, m_shadowSeries.MinX), Math.Max(m_series.MaxX, m_shadowSeries.MaxX));
                }
                else if (plotDataExists)
                {
                    return new Range(m_series.MinX, m_series.MaxX);
                }
                else if (memoryDataExists)
                {
                    return new Range(m_shadowSeries.MinX, m_shadowSeries.MaxX);
                }
                else
                {
                    return new Range(Double.NaN, Double.NaN);
                }
            }
        }

        /// <summary>
        /// Same rule as XDataRange, applied to the Y values.
        /// </summary>
        public Range YDataRange
        {
            get
            {
                var plotDataExists = m_series.Points.Count > 0;
                var memoryDataExists = m_shadowSeries.Points.Count > 0;
                if (plotDataExists && memoryDataExists)
                {
                    return new Range(Math.Min(m_series.MinY, m_shadowSeries.MinY), Math.Max(m_series.MaxY, m_shadowSeries.MaxY));
                }
                else if (plotDataExists)
                {
                    return new Range(m_series.MinY, m_series.MaxY);
                }
                else if (memoryDataExists)
                {
                    return new Range(m_shadowSeries.MinY, m_shadowSeries.MaxY);

                }
                else
                {
                    return new Range(Double.NaN, Double.NaN);

                }
            }
        }

        public string RxBand { get; private set; }
		public string TxBand1 { get; private set; }
		public string TxBand2 { get; private set; }
		/// <summary>
		/// Step used for Rx sweeps; a change re-notifies the sources that drive acquisition.
		/// </summary>
		public double RxSweepStep_kHz
		{
			get
			{
				return m_rxSweepStep_kHz;
			}
			set
			{
				if (Set(ref m_rxSweepStep_kHz, value))
				{
					FireUpdateSources();
				}
			}
		}

        /// <summary>
        /// DTF traces report the computed DTFNumPoints, and the setter's stored value is used only
        /// for other types. The setter clamps to 1..4047 and, outside centre/span mode, derives
        /// centre, span and step. Example: 0–1000 kHz with 11 points gives centre 500, span 1000
        /// and step 100 kHz; one point gives step 0.
        /// </summary>
        public int NumPoints
        {
            get
            {
                return Type == MeasurementType.DTF ? DTFNumPoints : m_numPoints;
            }

            set
            {
                var clampedValue = Math.Max(1, Math.Min(4047, value));
                
				if (Set(ref m_numPoints, clampedValue))
                {
                    if (!m_centerSpanMode)
                    {
                        FrequencyCenter_kHz = Range_kHz.Start + Range_kHz.Span / 2;
                        FrequencySpan_kHz = Range_kHz.Span;
                        FrequencyStep_kHz = m_numPoints <= 1 ? 0 : Range_kHz.Span / (m_numPoints - 1);
                    }
                    UpdateXAxis();
                    FireUpdateSources();
                    // Power measurements are enabled only when there is more than one point.
                    PowerMeasurementsEnabled = (clampedValue > 1);
				}
            }
        }

        public Trigger Trigger
        {
            get
            {
                return Channel.Mode.Trigger;
            }
        }

		public int Duration_ms
		{
			get
			{
				return m_duration_ms;
			}
			set
			{
				if (Set(ref m_duration_ms, value))
				{
					FireUpdateSources();
				}
			}
		}

		public bool UseDuration
		{
			get
			{
				return m_useDuration;
			}
			set
			{
				if (Set(ref m_useDuration, value))
				{
					FireUpdateSources();
				}
			}
		}

		/// <summary>
		/// The old results are unbound from the decorator before being replaced. The new ones are
		/// then validated against the current type and units, evaluated against the current points,
		/// and bound only if the trace is selected with limits visible.
		/// </summary>
		public List<LimitResult> LimitResults
		{
			get
			{
				return m_limitResults;
			}
			set
			{
				UnbindAllLimits();
				m_limitResults = value;
                RaisePropertyChanged(nameof(LimitResults));
                ValidateLimitResults();
				UpdateLimitResults();
				UpdateLimitBindings();
			}
		}

		Limit m_selectedLimit;
		/// <summary>
		/// Marks the matching limit result as selected by Definition.Id. A null value deselects all
		/// results.
		/// </summary>
		public Limit SelectedLimit
		{
			get
			{
				return m_selectedLimit;
			}
			set
			{
				foreach (var limit in LimitResults)
				{
					limit.IsSelected = value == null ? false : limit.Definition.Id == value.Id;
				}
				Set(ref m_selectedLimit, value);
			}
		}

		/// <summary>
		/// Same replace sequence as LimitResults, applied to power measurement results.
		/// </summary>
		public List<PowerMeasurementResult> PowerMeasurementResults
		{
			get
			{
				return m_powerMeasurementResults;
			}
			set
			{
				UnbindAllPowerMeasurements();
				m_powerMeasurementResults = value;
                RaisePropertyChanged(nameof(PowerMeasurementResults));
                ValidatePowerMeasurementResults();
				UpdatePowerMeasurementResults();
				UpdatePowerMeasurementBindings();
			}
		}

		private void BindAllLimits()
		{
			if (PlotDecorator == null)
				return;

			foreach (var limitResult in LimitResults)
			{
				PlotDecorator.BindLimitResult(limitResult);
			}
		}

		private void UnbindAllLimits()
		{
			if (PlotDecorator == null)
				return;

			foreach (var limitResult in LimitResults)
			{
				PlotDecorator.UnbindLimitResult(limitResult);
			}
		}

		/// <summary>
		/// Limits are drawn only for the selected trace while IsLimitsVisible is on. Otherwise all
		/// of them are unbound.
		/// </summary>
		private void UpdateLimitBindings()
		{
			if (IsSelected && IsLimitsVisible)
			{
				BindAllLimits();
			}
			else
			{
				UnbindAllLimits();
			}
		}

		private void BindAllPowerMeasurements()
		{
			if (PlotDecorator == null)
				return;

			foreach (var powerMeasurementResult in PowerMeasurementResults)
			{
				PlotDecorator.BindPowerMeasurementResult(powerMeasurementResult);
			}
		}

		private void UnbindAllPowerMeasurements()
		{
			if (PlotDecorator == null)
				return;

			foreach (var powerMeasurementResult in PowerMeasurementResults)
			{
				PlotDecorator.UnbindPowerMeasurementResult(powerMeasurementResult);
			}
		}

		/// <summary>
		/// Power results are drawn only when the trace is selected, the power monitor is visible
		/// and power measurements are enabled.
		/// </summary>
		private void UpdatePowerMeasurementBindings()
		{
			if (IsSelected && IsPowerMonitorVisible && PowerMeasurementsEnabled)
			{
				BindAllPowerMeasurements();
			}
			else
			{
				UnbindAllPowerMeasurements();
			}
		}
        #endregion

        #region Data

        /// <summary>
        /// Writing skips type processing. The value enters the processed buffer, flows on through
        /// format, hold and math, and marks the data as side-loaded until the next live input.
        /// </summary>
        public TraceData ProcessedData
        {
            get
            {
                return m_processedBuffer.Value;
            }

            set
            {
                DataIsSideLoaded = true;
                m_processedBuffer.OnNext(value);
            }
        }

		/// <summary>
		/// Loads formatted data from outside. Only scalar data of a type the current instrument
		/// supports is accepted; complex data or an unsupported type throws. Set runs first to
		/// match the type and Y unit, choosing time mode when the data's X unit is a time unit. A
		/// null value clears the output.
		/// </summary>
		public TraceData OutputData
		{
			get
			{
				return m_outputBuffer.Value;
			}

			set
			{
				DataIsSideLoaded = true;
				if (value == null)
				{
					m_outputBuffer.OnNext(null);
				}
				else
				{
                    if (value.Scalar)
                    {
						// Instruments are looked up by InstrumentType1. A type not present in
						// InstrumentsByType makes the dictionary indexer throw.
						Instrument instrument = AppResources.InstrumentManager.InstrumentsByType[InstrumentType1];
						if (instrument.MeasurementTypes.Contains(value.Type))
						{
							Set(InstrumentType1, value.Type, value.YUnit.Value, InstrumentModel, Time.Units.Contains(value.XUnit), Product, RxBand, TxBand1, TxBand2,
								RxRange_kHz, TxRange1_kHz, TxRange2_kHz, PowerSetpoint1_dBm, PowerSetpoint2_dBm, DTFCableLoss_dB_per_m, DTFRange_m, DTFVelocityFactor);
							m_outputBuffer.OnNext(value);
						}
						else
						{
							throw new InvalidOperationException($"Cannot load output buffer because the selected instrument type '{InstrumentType1.LongName()}' does not support the measurement type '{value.Type}'");
						}
					}
					else
					{
						throw new InvalidOperationException("Cannot load an output buffer with complex data");
                    }
                }
			}
		}

		/// <summary>
		/// The value that is drawn: the output after any trace math.
		/// </summary>
		public TraceData DisplayData
		{
			get
			{
				return m_mathBuffer.Value;
			}
		}

		/// <summary>
		/// Loads a memory trace from outside, with the same checks as OutputData. Memory is
		/// switched on without going through the MemoryEnabled setter, which would refuse when
		/// there is no output and would copy the output over the loaded value. Null clears the
		/// memory buffer.
		/// </summary>
		public TraceData MemoryData
		{
			get
			{
				return m_memoryBuffer.Value;
			}

			set
			{
				MemoryIsSideLoaded = true;
				if (value == null)
				{
                    m_memoryBuffer.OnNext(null);
				}
				else
				{
					if (value.Scalar)
					{
						Instrument instrument = AppResources.InstrumentManager.InstrumentsByType[InstrumentType1];
						if (instrument.MeasurementTypes.Contains(value.Type))
						{
							// Memory is enabled after Set, so a type change in Set cannot switch it
							// off again before the memory push.
							Set(InstrumentType1, value.Type, value.YUnit.Value, InstrumentModel, Time.Units.Contains(value.XUnit), Product, RxBand, TxBand1, TxBand2,
								RxRange_kHz, TxRange1_kHz, TxRange2_kHz, PowerSetpoint1_dBm, PowerSetpoint2_dBm, DTFCableLoss_dB_per_m, DTFRange_m, DTFVelocityFactor);
							if (!m_memoryEnabled)
							{
								m_memoryEnabled = true;
								RaisePropertyChanged(nameof(MemoryEnabled));
							}
							SetupMathPipeline();
							m_memoryBuffer.OnNext(value);
							UpdateTraceMathWarnings();
						}
						else
						{
							throw new InvalidOperationException($"Cannot load memory trace because the selected instrument type '{InstrumentType1.LongName()}' does not support the measurement type '{value.Type}'");
						}
					}
					else
					{
						throw new InvalidOperationException("Cannot load a memory trace with complex data");
					}
				}
			}
		}

		/// <summary>
		/// Turning memory on copies the current output into the memory buffer, and is refused when
		/// there is no output. Turning it off pushes null, which empties the shadow series. The
		/// math pipeline is rebuilt in both cases because memory math depends on it.
		/// </summary>
		public bool MemoryEnabled
		{
			get
			{
				return m_memoryEnabled;
			}

			set
			{
				if (m_memoryEnabled != value)
				{
					// Returns silently, so MemoryEnabled stays false and no event is raised.
					if (value && OutputData == null)
					{
						return;
					}

					AppResources.Sentry.TrackEvent(value ? "Trace.Memory.On" : "Trace.Memory.Off");
					m_memoryEnabled = value;
	           		RaisePropertyChanged(nameof(MemoryEnabled));
					SetupMathPipeline();
					if (m_memoryEnabled)
					{
						m_memoryBuffer.OnNext(OutputData);
					}
					else
					{
		            	m_memoryBuffer.OnNext(null);
					}
					UpdateTraceMathWarnings();
				}
			}
		}

        /// <summary>
        /// Set when data is written into the processed or output buffer, and cleared by OnNextInput
        /// when live data arrives. Each change refreshes the trace math warnings.
        /// </summary>
        public bool DataIsSideLoaded
        {
            get
            {
                return m_dataIsSideLoaded;
            }

            private set
            {
                if (Set(ref m_dataIsSideLoaded, value))
                {
                    UpdateTraceMathWarnings();
                }
            }
        }

        /// <summary>
        /// Set when memory is loaded through MemoryData; a change refreshes the trace math
        /// warnings.
        /// </summary>
        public bool MemoryIsSideLoaded
        {
            get
            {
                return m_memoryIsSideLoaded;
            }

            private set
            {
                if (Set(ref m_memoryIsSideLoaded, value))
                {
                    UpdateTraceMathWarnings();
                }
            }
        }
        #endregion

        #region Math

        public ReadOnlyCollection<MathModel> TraceMathOptions { get; private set; }

		List<MathModel> m_traceMathOptions;
        MathModel m_traceMath;
        /// <summary>
        /// Selecting an option logs the operation, rewires the math stage, refreshes warnings and
        /// redraws everything, because the null sender makes OnNextOutput rebuild both series.
        /// </summary>
        public MathModel TraceMath
		{
            get
            {
                return m_traceMath;
            }
            set
            {
                if (Set(ref m_traceMath, value))
                {
                    AppResources.Sentry.TrackEvent("Trace.Math." + TraceMath.Operation);
                    SetupMathPipeline();
                    UpdateTraceMathWarnings();
                    OnNextOutput(null, EventArgs.Empty);
                }
            }
        }

		/// <summary>
		/// Selects the first option whose IsNop is true; List.Find returns null when none matches.
		/// </summary>
		public void ClearTraceMath()
		{
			TraceMath = m_traceMathOptions.Find(t => t.IsNop);
		}

		/// <summary>
		/// Disconnects every math operator, then picks an operand. A no-op has none; memory math
		/// uses the memory buffer, but only while memory is on; other math uses another trace's
		/// processed buffer. Degree-formatted results are phase-wrapped after the operation. The
		/// operand's and the output's current values are then pushed again so the math buffer
		/// recomputes through the new wiring.
		/// </summary>
		private void SetupMathPipeline()
		{
            foreach (var function in m_mathFunctions.Values)
            {
                function.SourceA = null;
                function.SourceB = null;
            }
            m_mathBuffer.Source = null;

            // Get trace math operand buffer
            Buffer<TraceData> operandBuffer = null;
			// Memory math with memory switched off falls back to passing the output straight
			// through.
			if (!TraceMath.IsNop && (!TraceMath.IsMemoryMath || MemoryEnabled))
			{
                operandBuffer = TraceMath.IsMemoryMath ? m_memoryBuffer : TraceMath.Operand.m_processedBuffer;
			}
            if (operandBuffer == null)
            {
				m_mathBuffer.Source = m_outputBuffer;
            }
            else
            {
				var function = m_mathFunctions[TraceMath.Operation];
				function.SourceA = m_outputBuffer;
				function.SourceB = operandBuffer;
				Function displaySource;
				if (Format == Unit.deg)
				{
					var wrapPhase = new WrapPhaseFunction();
					wrapPhase.Source = function;
					displaySource = wrapPhase;
				}
				else
				{
					displaySource = function;
				}
				m_mathBuffer.Source = displaySource;
				// Re-pushing the operand's current value lets the operator see both inputs without
				// waiting for new data.
				operandBuffer.OnNext(operandBuffer.Value);
			}
			m_outputBuffer.OnNext(m_outputBuffer.Value);
        }

        /// <summary>
        /// Replacing the list swaps the notifications shown: the old ones are removed from the
        /// notification manager and the new ones added as background notifications.
        /// </summary>
        public List<Notification> TraceMathWarnings
        {
            get
            {
                return m_traceMathWarnings;
            }
            set
            {
                var oldValue = m_traceMathWarnings;
                if (Set(ref m_traceMathWarnings, value))
                {
                    foreach (var notification in oldValue)
                    {
                        AppResources.NotificationManager.RemoveNotification(notification);
                    }
                    foreach (var notification in m_traceMathWarnings)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(notification);
                    }
                }
            }
        }

		/// <summary>
		/// When this trace is the one added, options are created against every trace in
		/// Channel.Traces. Otherwise options are created only against the new trace. Each operand
		/// gives two options, add and subtract.
		/// </summary>
		private void OnTraceAdded(object sender, Platform.EventArgs<TraceModel> e)
		{
			if (e.Value == this)
			{
				foreach (var trace in Channel.Traces)
				{
                    m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Add, trace));
                    m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Subtract, trace));
				}
			}
			else
			{
                m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Add, e.Value));
                m_traceMathOptions.Add(new MathModel(this, TraceMathOperation.Subtract, e.Value));
            }
			RaisePropertyChanged("TraceMathOptions");
		}

		/// <summary>
		/// Removing this trace resets the selection to index 0, disposes every option including
		/// that one, and clears the list. Removing another trace resets the selection if that trace
		/// was the operand, then disposes the options using it.
		/// </summary>
		private void OnTraceRemoved(object sender, Platform.EventArgs<TraceModel> e)
		{
			if (e.Value == this)
			{
				TraceMath = m_traceMathOptions[0];
				foreach (var option in m_traceMathOptions)
				{
					option.Dispose();
				}
				m_traceMathOptions.Clear();
			}
			else
			{
				if (TraceMath.Operand == e.Value)
				{
					TraceMath = m_traceMathOptions[0];
				}
				// Walks backwards so RemoveAt does not shift entries that are still to be checked.
				for (var i = m_traceMathOptions.Count - 1; i >= 0; --i)
				{
					if (m_traceMathOptions[i].Operand == e.Value)
					{
						m_traceMathOptions[i].Dispose();
						m_traceMathOptions.RemoveAt(i);
					}
				}
				RaisePropertyChanged("TraceMathOptions");
			}
		}

        /// <summary>
        /// PartialRange warns with the range where the two sources overlap, and Nill warns that the
        /// math is invalid. Neither warning can be cleared by the user, and other compatibilities
        /// give an empty list, which removes earlier warnings.
        /// </summary>
        public void UpdateTraceMathWarnings()
        {
            var warnings = new List<Notification>();
            switch (TraceMath.SourceCompatibility)
            {
                case BinarySourceCompatibility.PartialRange:
                    warnings.Add(new Notification(NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", "Trace"),
						Strings.T("Notification_TraceMathPartialMatch_Message", TraceMath.Expression, XAxisUnit.ConvertAndFormat(TraceMath.CompatibleRange, XAxisUnit)))
						{
							IsClearable = false
						});
                    break;
                case BinarySourceCompatibility.Nill:
                    warnings.Add(new Notification(NotificationType.ConfigurationWarning,
						Strings.T("Notification_TargetedConfigurationWarning", "Trace"),
						Strings.T("Notification_TraceMathInvalid_Message", TraceMath.Expression))
						{
							IsClearable = false
						});
                    break;
            }

            TraceMathWarnings = warnings;
        }
		#endregion

		#region Plot stuff

		PlotModel m_plot;

		/// <summary>
		/// Moving to another plot removes both series from the old one first. Each non-null plot
		/// gets a new PlotDecorator set up with the current axes, units and setpoints. Bindings are
		/// then restored and a full redraw fills the series.
		/// </summary>
		public PlotModel Plot
		{
			get { return m_plot; }
			set
			{
				if (m_plot != null)
				{
					m_plot.Series.Remove(m_series);
					m_plot.Series.Remove(m_shadowSeries);
				}

				m_plot = value;

				if (m_plot != null)
				{
					m_plot.Series.Add(m_series);
					m_plot.Series.Add(m_shadowSeries);

					PlotDecorator = new PlotDecorator(m_plot, XAxis.ToString(), YAxisKey);
					PlotDecorator.XDisplayUnit = XAxisUnit;
					PlotDecorator.YDisplayUnit = Format;

					PlotDecorator.PowerSetpoint1_dBm = PowerSetpoint1_dBm;
					PlotDecorator.PowerSetpoint2_dBm = PowerSetpoint2_dBm;
					PlotDecorator.DecimalPrecision = 2;
					PlotDecorator.NumberFormat = "0.00";
					PlotDecorator.RedrawDecorations();
					UpdateLimitBindings();
					UpdatePowerMeasurementBindings();
					OnNextOutput(null, EventArgs.Empty);
				}
            }
        }

        /// <summary>
        /// Builds a standalone PlotModel for printing. It locks m_series and then the plot's
        /// SyncRoot, in the same order as OnNextOutput, so points and annotations do not change
        /// mid-copy. A plot must be set, and limitResults defaults to the trace's own results.
        /// </summary>
        public PlotModel PrintVersion(bool singleTrace, List<LimitResult> limitResults = null)
        {
            if (limitResults == null)
            {
                limitResults = LimitResults;
            }

            var printPlotModel = new PlotModel();
            lock (m_series)
            {
                lock (m_plot.SyncRoot)
                {
                    var seriesXAxisKey = m_series.XAxisKey;
                    var seriesYAxisKey = m_series.YAxisKey;

                    foreach (LinearAxis axis in m_plot.Axes)
                    {
                        if (axis.Key == seriesXAxisKey || axis.Key == seriesYAxisKey)
                        {
                            var printAxis = new LinearAxis
                            {
                                Key = axis.Key,
                                Title = axis.Title,
                                Unit = axis.Unit,
                                Position = axis.Position,
                                Minimum = axis.Minimum,
                                Maximum = axis.Maximum,
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.None,
                            };

                            // Zooming to the axis's actual range makes the print show the user's
                            // current view rather than the axis defaults.
                            printAxis.Zoom(axis.ActualMinimum, axis.ActualMaximum);
                            printPlotModel.Axes.Add(printAxis);
                        }
                    }

                    // A single-trace print uses the first palette colour instead of the trace's
                    // own.
                    var printSeries = new LineSeries
                    {
                        Color = singleTrace ? OxyColor.Parse(AppResources.TraceColors[0]) : m_series.Color,
                        XAxisKey = m_series.XAxisKey,
                        YAxisKey = m_series.YAxisKey
                    };
                    printSeries.Points.AddRange(m_series.Points);
                    printPlotModel.Series.Add(printSeries);

                    // Markers are refreshed so their annotations carry current values before they
                    // are cloned.
                    foreach (var marker in Markers)
                    {
                        marker.Update(this);
                    }

                    // ch numbers the marker data boxes 1, 2, … in single-trace prints.
                    int ch = 1;
                    foreach (var annotation in m_plot.Annotations)
                    {
                        if (annotation is MarkerIndicatorAnnotation)
                        {
                            MarkerIndicatorAnnotation markerIndicatorAnnotation = annotation as MarkerIndicatorAnnotation;

                            if (markerIndicatorAnnotation.TraceModel == this)
                            {
                                markerIndicatorAnnotation = markerIndicatorAnnotation.Clone();

                                if (singleTrace)
                                {
                                    markerIndicatorAnnotation.Color = 0;
                                }

                                // Marker indicators go to the front of the annotation list, and
                                // data boxes to the end.
                                printPlotModel.Annotations.Insert(0, markerIndicatorAnnotation);
                            }
                        }
                        else if (annotation is MarkerDataAnnotation)
                        {
                            MarkerDataAnnotation markerDataAnnotation = annotation as MarkerDataAnnotation;

                            if (markerDataAnnotation.TraceModel == this)
                            {
                                markerDataAnnotation = markerDataAnnotation.Clone();

                                if (singleTrace)
                                {
                                    markerDataAnnotation.Color = 0;
                                    markerDataAnnotation.ChPos = ch++;
                                }

                                printPlotModel.Annotations.Add(markerDataAnnotation);
                            }
                        }
                    }

                    // A temporary decorator with the live display settings produces limit and
                    // power annotations. They are cloned into the print model, and the results are
                    // unbound afterwards so they are not left bound to the temporary decorator.
                    var printPlotDecorator = new PlotDecorator(printPlotModel, m_series.XAxisKey, m_series.YAxisKey);
                    printPlotDecorator.XDisplayUnit = PlotDecorator.XDisplayUnit;
                    printPlotDecorator.YDisplayUnit = PlotDecorator.YDisplayUnit;
                    printPlotDecorator.DecimalPrecision = PlotDecorator.DecimalPrecision;
                    printPlotDecorator.NumberFormat = PlotDecorator.NumberFormat;
                    printPlotDecorator.PowerSetpoint1_dBm = PlotDecorator.PowerSetpoint1_dBm;
                    printPlotDecorator.PowerSetpoint2_dBm = PlotDecorator.PowerSetpoint2_dBm;

                    foreach (var limitResult in limitResults)
                    {
                        printPlotDecorator.BindLimitResult(limitResult);
                    }
                    if (PowerMeasurementsEnabled && IsPowerMonitorVisible)
                    {
                        foreach (var powerResult in PowerMeasurementResults)
                        {
                            printPlotDecorator.BindPowerMeasurementResult(powerResult);
                        }
                    }

                    foreach (var annotation in printPlotDecorator.AllAnnotations)
                    {
                        if (annotation is LimitDataAnnotation)
                        {
                            var limitAnnotation = annotation as LimitDataAnnotation;
                            printPlotModel.Annotations.Add(limitAnnotation.Clone());
                        }
                        else if (annotation is PowerMeasurementDataAnnotation)
                        {
                            var powerMeasurementAnnotation = annotation as PowerMeasurementDataAnnotation;
                            printPlotModel.Annotations.Add(powerMeasurementAnnotation.Clone());
                        }
                        else
                        {
                            printPlotModel.Annotations.Add(annotation.ShallowClone() as Annotation);
                        }
                    }

                    foreach (var limitResult in limitResults)
                    {
                        printPlotDecorator.UnbindLimitResult(limitResult);
                    }
                    if (PowerMeasurementsEnabled && IsPowerMonitorVisible)
                    {
                        foreach (var powerResult in PowerMeasurementResults)
                        {
                            printPlotDecorator.UnbindPowerMeasurementResult(powerResult);
                        }
                    }
                }
			}
			return printPlotModel;
		}

		/// <summary>
		/// Exports the drawn data, markers, power measurements and limit definitions, with each
		/// axis's current zoom. An axis that is not found leaves its zoom null. A plot must be set.
		/// </summary>
		public PlotData PlotData
		{
			get
			{
				var plot = new PlotData();
				Range zoomX = null;
				Range zoomY = null;
				var xAxis = m_plot.GetAxisOrDefault(XAxis.ToString(), null);
				var yAxis = m_plot.GetAxisOrDefault(YAxisKey, null);
				if (xAxis != null)
				{
					zoomX = new Range(xAxis.ActualMinimum, xAxis.ActualMaximum);
				}
				if (yAxis != null)
				{
					zoomY = new Range(yAxis.ActualMinimum, yAxis.ActualMaximum);
				}
                plot.Traces.Add(new Platform.Plots.Trace(DisplayData, m_markers.Unwrap(), m_powerMeasurements.Select(pmm => pmm.Measurement).ToList())
                {
                    Visible = IsVisible,
                    ZoomX = zoomX,
					ZoomY = zoomY
                });
                plot.Limits.AddRange(LimitResults.Select(lr => lr.Definition));
                return plot;
			}
		}

        private double? m_ifBandwidth_kHz = null;
		/// <summary>
		/// Prefers the bandwidth of the port 1 device and stores it, so the last device value is
		/// still returned when port 1 has no device of that model type. Otherwise the value last
		/// set is used.
		/// </summary>
		public double? IFBandwidth_kHz
		{
            get
            {
                m_ifBandwidth_kHz = ((Port1?.Device as CaaDeviceModel)?.IFBandwidth_kHz ?? m_ifBandwidth_kHz);
                return m_ifBandwidth_kHz;
            }

            set
            {
                if (Set(ref m_ifBandwidth_kHz, value))
                {

                }
            }
        }

        private double? m_hpBandwidth_kHz = null;
        /// <summary>
        /// Device value first, else the value last set. Unlike IFBandwidth_kHz, the getter does not
        /// store the device value.
        /// </summary>
        public double? HPBandwidth_kHz
        {
            get
            {
                return (Port1?.Device as CaaDeviceModel)?.HalfPowerBandwidth_kHz ?? m_hpBandwidth_kHz;
            }

            set
            {
                if (Set(ref m_hpBandwidth_kHz, value))
                {

                }
            }
        }

        /// <summary>
        /// Toggling logs the change and binds or unbinds limits according to selection.
        /// </summary>
        public bool IsLimitsVisible
		{
			get
			{
				return m_isLimitsVisible;
			}
			set
			{
				if (Set(ref m_isLimitsVisible, value))
				{
					AppResources.Sentry.TrackEvent(value ? "Trace.IsLimitsVisible.On" : "Trace.IsLimitsVisible.Off");
					UpdateLimitBindings();
				}
			}
		}

		public bool IsPowerMonitorVisible
		{
			get
			{
				return m_isPowerMonitorVisible;
			}
			set
			{
				if (Set(ref m_isPowerMonitorVisible, value))
				{
					UpdatePowerMeasurementBindings();
				}
			}
		}

		/// <summary>
		/// Driven by NumPoints; when it turns off, UpdatePowerMeasurementBindings unbinds the power
		/// results.
		/// </summary>
		public bool PowerMeasurementsEnabled
		{
			get
			{
				return m_powerMeasurementsEnabled;
			}

			set
			{
				if (Set(ref m_powerMeasurementsEnabled, value))
				{
					UpdatePowerMeasurementBindings();
				}
			}
		}

		private bool m_isSelected;
		/// <summary>
		/// Selection changes rebind limits and power results. Every assignment of true, even one
		/// without a change, moves the live series to the end of the plot's series list so it draws
		/// on top, and this needs a plot.
		/// </summary>
		public bool IsSelected
		{
			get { return m_isSelected; }

			set
			{
				if (Set(ref m_isSelected, value))
				{
					UpdateLimitBindings();
					UpdatePowerMeasurementBindings();
				}
				if (IsSelected)
				{
					// Bring selected trace to front
					m_plot.Series.Remove(m_series);
					m_plot.Series.Add(m_series);
				}
			}
		}

		bool? m_isLimitsPassing = null;
        /// <summary>
        /// Three-state result from UpdateIsLimitsPassing: null when there are no limits or a result
        /// is undecided.
        /// </summary>
        public bool? IsLimitsPassing
        {
            get { return m_isLimitsPassing; }
            private set { Set(ref m_isLimitsPassing, value); }
        }

		/// <summary>
		/// Power of each result in dBm, in list order; PropertyChanged for it is raised after power
		/// results update.
		/// </summary>
		public List<double> PowerMeasurementsPower
		{
			get
			{
				return PowerMeasurementResults.Select(lResult => lResult.Power_dBm).ToList();
			}
		}

        public PlotDecorator PlotDecorator { get; private set; }

        public List<Notification> LimitWarnings
        {
            get
            {
                return m_limitWarnings;
            }
            set
            {
                var oldValue = m_limitWarnings;
                if (Set(ref m_limitWarnings, value))
                {
                    foreach (var notification in oldValue)
                    {
                        AppResources.NotificationManager.RemoveNotification(notification);
                    }
                    foreach (var notification in m_limitWarnings)
                    {
                        AppResources.NotificationManager.AddBackgroundNotification(notification);
                    }
                }
            }
        }

        #endregion

        #region Power Measurement

        public ReadOnlyCollection<PowerMeasurementModel> PowerMeasurements { get; private set; }

		PowerMeasurementType m_powerMeasurementsType;
		/// <summary>
		/// Changing the type applies it to every existing measurement, and AddPowerMeasurement
		/// applies it to new ones.
		/// </summary>
		public PowerMeasurementType PowerMeasurementsType
		{
            get { return m_powerMeasurementsType; }
			set
			{
				foreach (var measurement in PowerMeasurements)
				{
					measurement.Type = value;
				}
				Set(ref m_powerMeasurementsType, value);
			}
		}

		/// <summary>
		/// Labels are one-based by position, so the third measurement added is labelled "3". The
		/// measurement takes the trace's current power measurement type.
		/// </summary>
		public void AddPowerMeasurement(PowerMeasurementModel measurement)
		{
			m_powerMeasurements.Add(measurement);
			measurement.PropertyChanged += OnPowerMeasurementPropertyChanged;

			measurement.Measurement.Label = m_powerMeasurements.Count.ToString();
			measurement.Type = PowerMeasurementsType;
			PowerMeasurementAdded?.Invoke(this, new Platform.EventArgs<PowerMeasurementModel>(measurement));
			RaisePropertyChanged(nameof(PowerMeasurements));
			FireUpdateSources();
		}

		/// <summary>
		/// Remaining measurements are relabelled 1..n so labels stay contiguous. For example,
		/// removing index 0 of three relabels the others "1" and "2".
		/// </summary>
		public void RemovePowerMeasurement(int index)
		{
			var measurement = m_powerMeasurements[index];
			m_powerMeasurements.RemoveAt(index);
			for (var i = 0; i < m_powerMeasurements.Count; ++i)
			{
				m_powerMeasurements[i].Measurement.Label = (i + 1).ToString();
			}

			measurement.PropertyChanged -= OnPowerMeasurementPropertyChanged;
			PowerMeasurementRemoved?.Invoke(this, new Platform.EventArgs<PowerMeasurementModel>(measurement));
			RaisePropertyChanged(nameof(PowerMeasurements));
			FireUpdateSources();
		}
        #endregion

        #region Marker

        public ReadOnlyCollection<MarkerModel> Markers { get; private set; }

		/// <summary>
		/// The marker takes the trace's axis, unit and format, then is updated under the series
		/// lock so it reads a consistent point list.
		/// </summary>
		public void AddMarker(MarkerModel marker)
		{
			m_markers.Add(marker);
			marker.XAxis = XAxis;
			marker.XUnit = XAxisUnit;
			marker.Format = Format;
			marker.PropertyChanged += OnMarkerPropertyChanged;
			lock (m_series)
			{
				marker.Update(this);
			}
			MarkerAdded?.Invoke(this, new Platform.EventArgs<MarkerModel>(marker));
		}

		/// <summary>
		/// The marker's change handler is removed before MarkerRemoved fires, so its later edits no
		/// longer redraw this plot.
		/// </summary>
		public void RemoveMarker(int index)
		{
			var marker = m_markers[index];
			m_markers.RemoveAt(index);
			marker.PropertyChanged -= OnMarkerPropertyChanged;
			MarkerRemoved?.Invoke(this, new Platform.EventArgs<MarkerModel>(marker));
		}

        #endregion

        #region Attached threads
        
        public Source Source { get; private set; }
		
		/// <summary>
		/// The progress and stop handlers are moved only when the source object changes. The input
		/// buffer's source is replaced on every call.
		/// </summary>
		public void Attach(Source source, Buffer<TraceData> output)
        {
            if (Source != source)
            {
				if (Source != null)
				{
					Source.Progress -= OnSourceProgress;
					Source.Stopped -= OnSourceStopped;
				}
				Source = source;

				if (Source != null)
				{
					Source.Progress += OnSourceProgress;
					Source.Stopped += OnSourceStopped;
				}
			}
			m_inputBuffer.Source = output;
		}

		/// <summary>
		/// Clears the source and disconnects the input buffer from its output.
		/// </summary>
		public void Detach()
		{
			Attach(null, null);
		}

		#endregion

		#region Progress

		/// <summary>
		/// Progress follows the source's percentage until the source stops, which resets it to
		/// null.
		/// </summary>
		private void OnSourceProgress(object sender, ProgressEventArgs e)
		{
			Progress = e.Percentage;
		}

		private void OnSourceStopped(object sender, ExceptionEventArgs e)
		{
			Progress = null;
		}

		public double? Progress
		{
			get { return m_progress; }
			private set { Set(ref m_progress, value); }
		}

		#endregion

		#region MaximaMinima
		/// <summary>
		/// Live series points after decimation-independent conversion; maxima and minima are
		/// derived from the same list.
		/// </summary>
		public List<DataPoint> Points => m_series.Points;
		public List<DataPoint> Maxima { get; private set; }
		public List<DataPoint> Minima { get; private set; }

		/// <summary>
		/// Collects local extremes, including both end points. Example: Y values 1,3,2,2,2,5 give
		/// minima at 1, the first 2 and the last 2, and maxima at 3 and 5; the middle 2 lies inside
		/// a flat run and is skipped. Lists with fewer than two points add nothing.
		/// </summary>
		private void FindMaximaMinima(List<DataPoint> source, List<DataPoint> maxima, List<DataPoint> minima)
		{
			if (source.Count <= 1)
				return;

			// Dealing with first point
			DataPoint a = default(DataPoint);
			DataPoint b = source[0];
			DataPoint c = source[1];
			if (b.Y > c.Y)
				maxima.Add(b);
			if (b.Y < c.Y)
				minima.Add(b);
			if (b.Y == c.Y)
			{
				maxima.Add(b);
				minima.Add(b);
			}

			// Doing rest of the points
			if (source.Count >= 3)
			{
				for (int i = 1; i < (source.Count - 1); i++)
				{
					a = source[i - 1];
					b = source[i];
					c = source[i + 1];

					// Inside a flat run nothing is added. The non-strict tests let a point at the
					// edge of a plateau count as a maximum or a minimum.
					if (a.Y == b.Y && b.Y == c.Y)
						continue;

					if (a.Y <= b.Y && c.Y <= b.Y)
						maxima.Add(b);

					if (a.Y >= b.Y && c.Y >= b.Y)
						minima.Add(b);
				}
			}

			// Dealing with last point
			a = source[source.Count - 2];
			b = source[source.Count - 1];
			c = default(DataPoint);
			// The last point is judged only against its neighbour; equal values make it both a
			// maximum and a minimum.
			if (b.Y > a.Y)
				maxima.Add(b);
			if (b.Y < a.Y)
				minima.Add(b);
			if (b.Y == a.Y)
			{
				maxima.Add(b);
				minima.Add(b);
			}
		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Redraws on the main thread. If the plot was disposed, it detaches the plot view instead
		/// of letting the exception escape.
		/// </summary>
		private void InvalidatePlot(bool updateData)
		{
			AppResources.MainThreadDispatcher.Invoke(() =>
			{
				try
				{
					m_plot?.InvalidatePlot(updateData: updateData);
				}
				catch (ObjectDisposedException)
				{
					((IPlotModel)m_plot)?.AttachPlotView(null);
				}
			});
		}

		/// <summary>
		/// Each live input refreshes the calibration age and clears the side-loaded flag. Example:
		/// a valid cal dated two hours before gives Calibrated = 2 h.
		/// </summary>
		private void OnNextInput(object sender, EventArgs e)
        {
			if (Cal != null)
			{
				DateTime? calDate = Cal.Date;
                Calibrated = Cal.Status == CalStatus.Valid && calDate.HasValue ? DateTime.UtcNow.Subtract(calDate.Value) : (TimeSpan?) null;
			}

			DataIsSideLoaded = false;
		}
		
		/// <summary>
		/// Rebuilds the drawn series from whichever buffer raised the event; a null sender rebuilds
		/// both. Everything runs under the series lock and then the plot lock, followed by markers,
		/// limits, power results and audio. Property notifications are raised only for the buffers
		/// that changed.
		/// </summary>
		private void OnNextOutput(object sender, EventArgs e)
	    {
			if (m_plot == null)
				return;

            lock (m_series)
            {
                lock (m_plot.SyncRoot)
				{
					// The math buffer is the one drawn, so it is read even when the output buffer
					// raised the event.
					if (sender == null || sender == m_mathBuffer)
					{
						m_series.Points.Clear();
						m_newPoints.Clear();
						TraceData data = m_mathBuffer.Value;
						if (data != null)
						{
							m_series.Points.AddRange(from p in data.Points select new DataPoint(p.Key, p.Value.Real));
							m_newPoints.AddRange(from p in data.NewPoints select new PointD(p.Key, p.Value.Real));

							// Spectrum data is given the current IF and half-power bandwidths.
							if (data.Type == MeasurementType.Spectrum)
							{
								data.IFBandwidth_kHz = IFBandwidth_kHz;
								data.HPBandwidth_kHz = HPBandwidth_kHz;
							}
						}
					}

					if (sender == null || sender == m_memoryBuffer)
					{
						m_shadowSeries.Points.Clear();
						TraceData data = m_memoryBuffer.Value;
						if (data != null)
						{
							m_shadowSeries.Points.AddRange(from p in data.Points select new DataPoint(p.Key, p.Value.Real));
						}
						// The memory trace is hidden when memory is off or when memory math
						// already folds it into the drawn result.
						m_shadowSeries.IsVisible = MemoryEnabled && !TraceMath.IsMemoryMath;
					}

					// Auto-scroll for time traces. With no output, the axis resets to its
					// configured limits. Otherwise, when the newest point passes the right margin
					// and the point 50 back is still in view, the window slides to keep the newest
					// point near the right edge.
					if (XAxis == XAxisType.Time)
					{
						var xAxis = Plot.GetAxisOrDefault(XAxisType.Time.ToString(), null);
						if (xAxis != null)
						{
							if (m_outputBuffer.Value == null)
							{
								xAxis.Zoom(xAxis.Minimum, xAxis.Maximum);
							}
							if (m_series.Points.Count > 1)
							{
								// Example: a window of 0–100 allows a margin of at most 5. With
								// the last two points at 96 and 97 the margin is 100 − 96 = 4; 97
								// > 96, so the window moves to 1–101.
								var currentWindow = xAxis.ActualMaximum - xAxis.ActualMinimum;
								var margin = xAxis.ActualMaximum - m_series.Points[m_series.Points.Count - 2].X;
								margin = Math.Max(0, Math.Min(margin, currentWindow * 0.05));
								if (m_series.Points.Last().X > xAxis.ActualMaximum - margin
								    && m_series.Points[Math.Max(m_series.Points.Count - 50, 0)].X <= xAxis.ActualMaximum )
								{
									var x = m_series.Points.Last().X + margin;
									xAxis.Zoom(x - currentWindow, x);
								}
							}
						}
					}
				}

				// Maxima and minima are rebuilt from scratch on every update.
				Maxima.Clear();
                Minima.Clear();
                FindMaximaMinima(m_series.Points, Maxima, Minima);

                foreach (var marker in Markers)
                {
                    marker.Update(this);
                }

                UpdateLimitResults();
				UpdatePowerMeasurementResults();
				UpdateDynamicAudio();
			}
			// The redraw is requested after the locks are released, because InvalidatePlot runs on
			// the main thread.
			InvalidatePlot(updateData: true);

			if (sender == null || sender == m_outputBuffer)
			{
	            RaisePropertyChanged(nameof(OutputData));
			}

			if (sender == null || sender == m_memoryBuffer)
			{
  	        	RaisePropertyChanged(nameof(MemoryData));
			}

			if (sender == null || sender == m_mathBuffer)
			{
	            RaisePropertyChanged(nameof(DisplayData));
			}
		}

		/// <summary>
		/// Any processing error stops the whole mode. An error notification is posted only when the
		/// error does not occur during an XAxis rebuild.
		/// </summary>
		private void OnOutputError(object sender, Platform.EventArgs<Exception> e)
		{
			(Channel.Mode as ModeModel)?.Stop();
			if (m_updatingXAxis)
				return;

			AppResources.NotificationManager.AddNotification(
				new Notification(NotificationType.Error, "Error", "Error_SweepFailure", e.Value == null ? null : e.Value.ToString()));
		}

        /// <summary>
        /// Rebuilds the limit warnings; a trace not yet in Channel.Traces is skipped. Distance
        /// plots span 0..DTFRange_m, and frequency plots span Range_kHz for IVA instruments or
        /// RxRange_kHz otherwise, converted to the axis unit. In time mode any limit with a finite
        /// X is flagged; otherwise invalid limits are flagged, and so are limits with a finite X1
        /// or X2 outside the plot range.
        /// </summary>
        public void UpdateLimitWarnings()
        {
            if (Channel.Traces.IndexOf(this) == -1)
            {
                return;
            }

            Range xPlotRange = null;
            string warningMessage = null;
            switch (XAxis)
            {
                case XAxisType.Distance:
                    xPlotRange = new Range(0, XAxisUnit.Convert(DTFRange_m, Unit.m));
                    warningMessage = "Warning_LimitOutsideDistanceRange";
                    break;
                case XAxisType.Frequency:
                    var xRange_kHz = InstrumentType1 == InstrumentType.IVA ? Range_kHz : RxRange_kHz;
                    xPlotRange = new Range(XAxisUnit.Convert(xRange_kHz.Start, Unit.kHz), XAxisUnit.Convert(xRange_kHz.End, Unit.kHz));
                    warningMessage = "Warning_LimitOutsideFrequencyRange";
                    break;
            }

            var warnings = new List<Notification>();
            // Time traces have no plot range but still reach the loop, because only limits with
            // infinite X fit a time axis.
            if (xPlotRange != null || XAxis == XAxisType.Time)
            {
                foreach (var lResult in LimitResults)
                {
					if (XAxis == XAxisType.Time && !lResult.Definition.IsInfiniteX)
					{
						warnings.Add(new Notification(NotificationType.ConfigurationWarning,
							Strings.T("Notification_TargetedConfigurationWarning", FullName),
							Strings.T("Warning_LimitInvalidTimeTrace", lResult.Definition.Label))
							{
								IsClearable = false
							});
					}
					else if (!lResult.IsValid)
                    {
                        warnings.Add(new Notification(NotificationType.ConfigurationWarning,
							Strings.T("Notification_TargetedConfigurationWarning", FullName),
							Strings.T("Warning_LimitInvalid", lResult.Definition.Label))
							{
								IsClearable = false
							});
                    }
                    else if (xPlotRange != null && XAxisUnit.CanConvert(lResult.Definition.XUnit) &&
                        ((!double.IsInfinity(lResult.Definition.X1) && !xPlotRange.Contains(XAxisUnit.Convert(lResult.Definition.X1, lResult.Definition.XUnit))) ||
                        (!double.IsInfinity(lResult.Definition.X2) && !xPlotRange.Contains(XAxisUnit.Convert(lResult.Definition.X2, lResult.Definition.XUnit)))))
                    {
						warnings.Add(new Notification(NotificationType.ConfigurationWarning,
							Strings.T("Notification_TargetedConfigurationWarning", FullName),
							Strings.T(warningMessage, lResult.Definition.Label))
							{
								IsClearable = false
							});
					}
                }
            }

            LimitWarnings = warnings;
        }

        /// <summary>
        /// Picks the limit that drives the audio tone: the selected valid PIMFinder maximum limit,
        /// otherwise the first valid one. With none, all audio bounds are cleared and
        /// UpdateDynamicAudio fades out.
        /// </summary>
        private void UpdateDynamicAudioLimits()
        {
            var validPimLimitResults = LimitResults.Where(lr => lr.Definition.MeasurementType == MeasurementType.PIMFinder &&
                                                            lr.Definition.Type == Platform.Plots.LimitType.Maximum &&
                                                            lr.IsValid).ToList();
            // The tone range extends below and above Y1 by the limit's audio offsets. For example,
            // Y1 −100 with offsets 10 and 5 gives −110 to −95.
            var dynamicAudioLimit = validPimLimitResults?.FirstOrDefault(lr => lr.IsSelected)?.Definition;
            if (dynamicAudioLimit == null)
            {
                dynamicAudioLimit = validPimLimitResults?.FirstOrDefault()?.Definition;
            }

            if (dynamicAudioLimit == null)
            {
                m_dynamicAudioYMin = null;
                m_dynamicAudioYMax = null;
				m_dynamicAudioSquelchYPosition = null;
            }
            else
            {
                // Squelch
				m_dynamicAudioSquelchYPosition = dynamicAudioLimit.AudioSquelchYPosition;

				if (dynamicAudioLimit.Type == LimitType.Tolerance)
				{
					m_dynamicAudioYMin = dynamicAudioLimit.Y1 - dynamicAudioLimit.Tolerance - dynamicAudioLimit.AudioMinToneYOffset;
					m_dynamicAudioYMax = dynamicAudioLimit.Y1 + dynamicAudioLimit.Tolerance + dynamicAudioLimit.AudioMaxToneYOffset;
				}
				else
				{
					m_dynamicAudioYMin = dynamicAudioLimit.Y1 - dynamicAudioLimit.AudioMinToneYOffset;
					m_dynamicAudioYMax = dynamicAudioLimit.Y1 + dynamicAudioLimit.AudioMaxToneYOffset;
				}
			}
        }

        private double? m_dynamicAudioYMin = null;
        private double? m_dynamicAudioYMax = null;
		private double? m_dynamicAudioSquelchYPosition = null;

		/// <summary>
		/// Uses the newest output point. A tone plays only when that value is above both the audio
		/// minimum and the squelch level, and it starts only while the mode is running. Otherwise
		/// the audio fades out.
		/// </summary>
		private void UpdateDynamicAudio()
		{
			var value = OutputData?.NewPoints?.Count() > 0 ? OutputData.NewPoints.Last().Value.Real : (double?)null;
            if (m_dynamicAudioYMin != null && m_dynamicAudioYMax != null && value != null && m_dynamicAudioSquelchYPosition != null &&
				value > m_dynamicAudioYMin && value > m_dynamicAudioSquelchYPosition)
            {
                var frequency_Hz = CalculateDynamicAudioFrequency(m_dynamicAudioYMin.Value, m_dynamicAudioYMax.Value, value.Value, AUDIO_MIN_TONE_FREQUENCY_HZ, AUDIO_MAX_TONE_FREQUENCY_HZ);
                var amplitude = CalculateDynamicAudioAmplitude(m_dynamicAudioSquelchYPosition.Value, m_dynamicAudioYMin.Value, value.Value);

				DynamicAudio.Update(frequency_Hz, amplitude);

				if (!DynamicAudio.Playing && Channel.Mode.Running)
				{
					DynamicAudio.Start();
				}
            }
            else
            {
                DynamicAudio.FadeOut();
            }
		}

        /// <summary>
        /// Interpolates between the tone limits on a log2 scale, so equal steps in Y give equal
        /// pitch ratios. Example: halfway between yMin and yMax gives √(300 × 2000) ≈ 775 Hz.
        /// Values outside the range are clamped to 300–2000 Hz, and a non-positive range returns
        /// the maximum.
        /// </summary>
        private double CalculateDynamicAudioFrequency(double yMin, double yMax, double yValue, double audioMinToneFrequency_Hz, double audioMaxToneFrequency_Hz)
        {
            var maxDynamicAudioFrequencyHz = audioMaxToneFrequency_Hz;
            var minDynamicAudioFrequencyHz = audioMinToneFrequency_Hz;

            var yRange = yMax - yMin;

            if (yRange <= 0)
            {
                return maxDynamicAudioFrequencyHz;
            }

            double frequencyHz;
            var percent = (yValue - yMin) / yRange;
            const int baseLog = 2;
            frequencyHz = Math.Pow(baseLog, (percent * (Math.Log(maxDynamicAudioFrequencyHz, baseLog) - Math.Log(minDynamicAudioFrequencyHz, baseLog)) + Math.Log(minDynamicAudioFrequencyHz, baseLog)));

            frequencyHz = Math.Max(Math.Min(frequencyHz, maxDynamicAudioFrequencyHz), minDynamicAudioFrequencyHz);
            return frequencyHz;
        }

        /// <summary>
        /// Linear gain from 0 at yMin to 1 at yMax, clamped to 0..1. UpdateDynamicAudio passes the
        /// squelch level as yMin and the audio minimum as yMax. Example: squelch −120, audio
        /// minimum −100 and reading −110 give 0.5.
        /// </summary>
        private double CalculateDynamicAudioAmplitude(double yMin, double yMax, double yValue)
        {
            const int minDynamicAudioAmplitude = 0;
            const int maxDynamicAudioAmplitude = 1;

            var yRange = yMax - yMin;

            if (yRange <= 0)
            {
                return maxDynamicAudioAmplitude;
            }

            var percent = (yValue - yMin) / yRange;
            double gain = percent;
            gain = Math.Max(Math.Min(gain, maxDynamicAudioAmplitude), minDynamicAudioAmplitude);
            return gain;
        }

        private void ValidateLimitResult(LimitResult limitResult)
        {
            ValidateLimitResults(new List<LimitResult> { limitResult });
        }

        private void ValidateLimitResults()
        {
            ValidateLimitResults(LimitResults);
        }

        /// <summary>
        /// A limit is valid when it is valid itself, belongs to this measurement type, and its
        /// units fit both the limit and the trace. X units must be valid for the type unless the
        /// limit spans infinite X or the trace is in time mode. The decorator's axes and units are
        /// synced first, and warnings and decorations are redrawn afterwards.
        /// </summary>
        private void ValidateLimitResults(List<LimitResult> limitResults)
        {
            if (PlotDecorator != null)
            {
                PlotDecorator.XAxisKey = XAxis.ToString();
                PlotDecorator.YAxisKey = YAxisKey;
                PlotDecorator.XDisplayUnit = XAxisUnit;
                PlotDecorator.YDisplayUnit = Format;
            }
            // Valid X and Y units for the current Type come from LimitViewModel, the same lists
            // used when limits are edited.
            var xValidUnits = LimitViewModel.GenerateXUnits(Type);
            var yValidUnits = LimitViewModel.GenerateYUnits(Type);
            foreach (var lResult in limitResults)
            {
                var limit = lResult.Definition;
                lResult.IsTimeMode = XAxis == XAxisType.Time;
                var xLimitUnit = limit.XUnit;
                var yLimitUnit = limit.YUnit;
                var xUnit = XAxisUnit;
                var yUnit = Format;

                var isValid = limit.IsValid &&
                    Type == limit.MeasurementType &&
                    ((xValidUnits.Contains(xLimitUnit) && xValidUnits.Contains(xUnit)) ||
					(limit.IsInfiniteX || lResult.IsTimeMode)) &&
					yValidUnits.Contains(yLimitUnit) &&
					yValidUnits.Contains(yUnit);
				// When the limit's Y unit differs from the display format, its values are
				// converted using the power setpoints. They must come out finite, and within
				// 1..100 for VSWR. A tolerance limit needs both bounds to be numbers, at least one
				// finite, and a lower bound of at least 1 for VSWR. Ripple limits are rejected in
				// VSWR.
				if (isValid && yLimitUnit != yUnit)
                {
                    switch (limit.Type)
                    {
                    case LimitType.Maximum:
                    case LimitType.Minimum:
                        var y1InPortUnit = yUnit.Convert(limit.Y1, yLimitUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                        isValid =
                            !double.IsNaN(y1InPortUnit) &&
                            !double.IsInfinity(y1InPortUnit) &&
                            (yUnit != Unit.VSWR || (y1InPortUnit >= 1 && y1InPortUnit <= MAX_VSWR));
                        break;
                    case LimitType.Tolerance:
                        var upper = yUnit.Convert(limit.Y1 + Math.Abs(limit.Tolerance), yLimitUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                        var lower = yUnit.Convert(limit.Y1 - Math.Abs(limit.Tolerance), yLimitUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                        isValid =
                            !double.IsNaN(upper) &&
                            !double.IsNaN(lower) &&
                            (!double.IsInfinity(upper) || !double.IsInfinity(lower)) &&
                            (yUnit != Unit.VSWR || lower >= 1);
                        break;

					case LimitType.Ripple:
						isValid = yUnit != Unit.VSWR;
						break;
					}
                }

                lResult.IsValid = isValid;
            }

            UpdateLimitWarnings();
            if (PlotDecorator != null)
            {
                PlotDecorator.RedrawDecorations();
            }
        }

        private void ValidatePowerMeasurementResults()
        {
            ValidatePowerMeasurementResults(PowerMeasurementResults);
        }

        private void ValidatePowerMeasurementResults(List<PowerMeasurementResult> powerMeasurementResults)
        {
            if (PlotDecorator != null)
            {
                PlotDecorator.RedrawDecorations();
            }
        }

        /// <summary>
        /// Each result is evaluated without recomputing the overall status. Passing status and
        /// audio limits are updated once at the end.
        /// </summary>
        private void UpdateLimitResults()
        {
            lock (m_series)
            {
                foreach (var limitResult in LimitResults)
                {
                    UpdateLimitResult(limitResult, false);
                }
            }
            UpdateIsLimitsPassing();
            UpdateDynamicAudioLimits();
        }

        /// <summary>
        /// Evaluates one result under the series lock; invalid results are not evaluated. Passing
        /// status and audio limits are recomputed only when asked, as OnLimitPropertyChanged does.
        /// </summary>
        private void UpdateLimitResult(LimitResult limitResult, bool updateIsLimitsPassing)
        {
            if (limitResult.IsValid)
            {
                lock (m_series)
                {
                    // A PIMFinder limit on a live source is judged on the newest points only,
                    // unless the experimental latch-on-failure setting is on; otherwise it uses
                    // the whole drawn series.
                    var dataPoints = ((limitResult.Definition.MeasurementType == MeasurementType.PIMFinder) && !AppResources.ConfigurationManager.AppState.ExperimentalSettings.PimFinderLatchOnFailure && Channel.LiveSource) ? m_newPoints : m_series.Points.Select(p => new PointD(p.X, p.Y));
                    limitResult.Update(dataPoints, XAxisUnit, Format, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                }
            }
            if (updateIsLimitsPassing)
            {
                UpdateIsLimitsPassing();
                UpdateDynamicAudioLimits();
            }
        }

        /// <summary>
        /// Any failing result makes the trace fail, and the loop stops there. Otherwise an
        /// undecided result makes the status null. Example: true, null, true gives null; true,
        /// false gives false. No limits also gives null.
        /// </summary>
        private void UpdateIsLimitsPassing()
        {
			bool? status;
            if (LimitResults.Count > 0)
            {
                status = true;

                foreach (var limitResult in LimitResults)
                {
                    var result = limitResult.IsPassing;
                    if (result == false)
                    {
                        status = false;
                        break;
                    }
                    if (result == null)
                    {
                        status = null;
                    }
                }

                IsLimitsPassing = status;
            }
            else
            {
                status = null;
                IsLimitsPassing = status;
            }
        }

        /// <summary>
        /// Power results are computed only for spectrum traces with more than one point, from the
        /// drawn series. PowerMeasurementsPower is re-notified only when at least one result was
        /// updated.
        /// </summary>
        private void UpdatePowerMeasurementResults()
        {
            var updated = false;
            lock (m_series)
            {
                if (Type == MeasurementType.Spectrum && NumPoints > 1)
                {
                    foreach (var powerMeasurementResult in PowerMeasurementResults)
                    {
                        powerMeasurementResult.Update(m_series.Points.Select(p => new PointD(p.X, p.Y)), XAxisUnit, Format, IFBandwidth_kHz, HPBandwidth_kHz);
                        updated = true;
                    }
                }
            }
            if (updated)
            {
                RaisePropertyChanged(nameof(PowerMeasurementsPower));
            }
        }

        /// <summary>
        /// Any change to a measurement recomputes power results and re-notifies sources, since the
        /// measurement settings may affect acquisition.
        /// </summary>
        private void OnPowerMeasurementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			RaisePropertyChanged(nameof(PowerMeasurements));
			UpdatePowerMeasurementResults();
			FireUpdateSources();
		}

		/// <summary>
		/// Only value, position, visibility and reference changes need a redraw; other marker
		/// properties are ignored.
		/// </summary>
		private void OnMarkerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			var property = e?.PropertyName;
			if (string.IsNullOrEmpty(property))
				return;

			switch (property)
			{
				case nameof(MarkerModel.YValue):
				case nameof(MarkerModel.XValue):
				case nameof(MarkerModel.IsVisible):
				case nameof(MarkerModel.Reference):
					InvalidatePlot(updateData: false);
					break;
			}
		}

		/// <summary>
		/// Tells listeners the acquisition settings may need to change.
		/// </summary>
		private void FireUpdateSources()
		{
			UpdateSources?.Invoke(this, System.EventArgs.Empty);
		}

        /// <summary>
        /// An empty property name, or a change to the unit of the current axis kind, updates the
        /// format stage's X unit, revalidates and reruns the output updates. Theme changes re-raise
        /// Index so bindings re-read the colour.
        /// </summary>
        private void OnAppStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var propertyName = e?.PropertyName;
            if (string.IsNullOrEmpty(propertyName) ||
                (propertyName == nameof(Channel.Mode.AppState.FrequencyUnit) && XAxis == XAxisType.Frequency) ||
                (propertyName == nameof(Channel.Mode.AppState.DistanceUnit) && XAxis == XAxisType.Distance) ||
                (propertyName == nameof(Channel.Mode.AppState.TimeUnit) && XAxis == XAxisType.Time))
            {
                m_formatFunction.XUnit = XAxisUnit;
                ValidateLimitResults();
                ValidatePowerMeasurementResults();
                OnNextOutput(this, EventArgs.Empty);
            }
			else if (propertyName == nameof(AppStateModel.IsLightTheme) || propertyName == nameof(AppStateModel.IsLightThemeOnRestart))
			{
				RaisePropertyChanged(nameof(Index));
			}
        }

        /// <summary>
        /// Label edits do not affect results, so they are ignored. Other edits to a limit
        /// revalidate and re-evaluate only the matching result.
        /// </summary>
        private void OnLimitPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var propertyName = e?.PropertyName;
            if (propertyName != nameof(Limit.Label))
            {
                var limitResult = LimitResults.FirstOrDefault(r => r.Definition == sender);
                if (limitResult != null)
                {
                    ValidateLimitResult(limitResult);
                    UpdateLimitResult(limitResult, true);
                }
            }
        }

		/// <summary>
		/// A trigger change re-evaluates the axis kind. Sources are notified only if the axis
		/// actually changed.
		/// </summary>
		private void OnModePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
            var propertyName = e?.PropertyName;
            if (string.IsNullOrEmpty(propertyName) || propertyName == nameof(Trigger))
			{
				RaisePropertyChanged(nameof(Trigger));
                var oldXAxis = XAxis;
				UpdateXAxis();
                if (oldXAxis != XAxis)
                {
                    FireUpdateSources();
                }
			}
		}

		/// <summary>
		/// A change in the subplot count changes Subplot and therefore YAxisKey.
		/// </summary>
		private void OnChannelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			var propertyName = e?.PropertyName;
			if (string.IsNullOrEmpty(propertyName) || propertyName == nameof(ChannelModel.Subplots))
			{
                UpdateYAxis();
			}
		}

		/// <summary>
		/// Only edits to the trace's own tags raise Tags. Both trace and port tag edits raise
		/// TagsChanged.
		/// </summary>
		private void OnTagsChanged(object sender, System.EventArgs e)
		{
			if (sender == Tags)
			{
				RaisePropertyChanged(nameof(Tags));
			}
			TagsChanged?.Invoke(this, System.EventArgs.Empty);
		}

		/// <summary>
		/// Only time traces grow without bound, so only they react. The oldest half of the points
		/// is dropped, for example 6000 points lose 3000, and the trace is reprocessed before a
		/// forced garbage collection.
		/// </summary>
		private void OnLowMemory(object sender, System.EventArgs e)
		{
			if (XAxisType.Time == XAxis)
			{
				if (OutputData == null)
				{
					return;
				}
				var discardCount = OutputData.Points.Count / 2;
				m_singlePointTimeTraceFunction.TrimStart(discardCount);
				m_singlePointTimeTraceFunction.Process();
				System.GC.Collect();
			}
        }
        #endregion

        #region Graph Helpers
        /// <summary>
        /// Thins the points to at most two per pixel column: the point with the largest screen Y
        /// and the one with the smallest, in X order, so spikes stay visible. Despite their names,
        /// firstOfPixel holds the largest Y and lastOfPixel the smallest. Example: 1000 points over
        /// pixel columns 10..109 are 10 per column and shrink to at most 200 points.
        /// </summary>
        private static void TwoPointsPerPixelDecimator(List<ScreenPoint> input, List<ScreenPoint> output)
        {
            var firstData = input.FirstOrDefault();
            var lastData = input.LastOrDefault();
            var xRange = Math.Abs((int)lastData.X - (int)firstData.X) + 1;

            // Integer division, so 250 points over 100 columns count as 2 per column and pass
            // through unchanged. Empty input also passes through and yields no points.
            if ((input.Count / xRange) <= 2)
            {
                output.AddRange(input);
                return;
            }

            int currentPixelX = (int)firstData.X;
            ScreenPoint firstOfPixel = firstData;
            ScreenPoint lastOfPixel = firstData;
            foreach (var p in input)
            {
                int pixelX = (int)p.X;
                if (pixelX == currentPixelX)
                {
                    if (p.Y > firstOfPixel.Y)
                    {
                        firstOfPixel = p;
                    }
                    if (p.Y < lastOfPixel.Y)
                    {
                        lastOfPixel = p;
                    }
                    continue;
                }

                if (firstOfPixel.Y == lastOfPixel.Y)
                {
                    // max equals min, only one value in the pixel's range was found
                    output.Add(firstOfPixel);
                }
                else if (firstOfPixel.X > lastOfPixel.X)
                {
                    // the max value is "after" the min value, so add the min first
                    output.Add(lastOfPixel);
                    output.Add(firstOfPixel);
                }
                else
                {
                    // the min value is "after" the max value, so add the max first
                    output.Add(firstOfPixel);
                    output.Add(lastOfPixel);
                }

                currentPixelX = pixelX;
                firstOfPixel = p;
                lastOfPixel = p;
            }

            // treat the final firstOfPixel, lastOfPixel, and  currentPixel separately as well, since they never get added above
            // basically this code is the same as the inner loop, except for the last value in the loop
            if (firstOfPixel.Y == lastOfPixel.Y)
            {
                output.Add(firstOfPixel);
            }
            else if (firstOfPixel.X > lastOfPixel.X)
            {
                output.Add(lastOfPixel);
                output.Add(firstOfPixel);
            }
            else
            {
                output.Add(firstOfPixel);
                output.Add(lastOfPixel);
            }
        }
        #endregion
    }
}
