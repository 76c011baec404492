/*
 * Keeps one channel's traces on a single shared OxyPlot PlotModel. The plot has three bottom x
 * axes (frequency, distance, time) and, for each of eight subplot slots, a set of left y axes
 * keyed by unit. Adding or removing a trace renumbers the traces, reapplies the requested subplot
 * count and calls FireUpdateSources, which recomputes the auto x-axis ranges from the traces'
 * frequency and DTF spans before raising UpdateSources. The Subplots setter stacks the visible
 * y-axis slots vertically, and SelectTraceAxes shows only the axes that match each trace's x-axis
 * type and format. PrintVersion and PlotData merge each trace's own output for printing and
 * saving, and Dispose detaches the channel from the parent's AppState.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Interfaces;
using OxyPlot;
using OxyPlot.Axes;
using System.ComponentModel;
using System;
using Gardezo.Platform.Units;
using OxyPlot.Series;
using OxyPlot.Annotations;
using System.Linq;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared.Models
{
  /// <summary>
  /// Subscribes to Mode.AppState.PropertyChanged in the constructor, so Dispose must be called to
  /// remove that handler and dispose the traces.
  /// </summary>
  public class ChannelModel : ObservableObject, IDisposable
  {
    public const int MAX_TRACES = 8;

    /// <summary>
    /// Backing list for the read-only Traces wrapper, so changes here show through Traces. AddTrace
    /// and RemoveTrace keep each trace's Index equal to its position in this list.
    /// </summary>
    private readonly List<TraceModel> m_traces = new List<TraceModel>();

    private readonly List<MathModel> m_mathOperations = new List<MathModel>();

    private int m_index;

    /// <summary>
    /// Last subplot count asked for, clamped to 1..YAxes.Length. The effective m_subplots is also
    /// capped by the trace count, and this value is reapplied on every add or remove so the
    /// effective count can grow back. For example, requesting 4 with 2 traces stores 4 here and 2
    /// in m_subplots; adding a third trace makes it 3.
    /// </summary>
    private int m_subplotsRequested;

    private int m_subplots;

    /// <summary>
    /// Raised last in AddTrace and RemoveTrace, after the list, subplots and axis ranges have been
    /// updated.
    /// </summary>
    public event EventHandler<EventArgs<TraceModel>> TraceAdded;
    public event EventHandler<EventArgs<TraceModel>> TraceRemoved;

    /// <summary>
    /// Raised by FireUpdateSources after the x-axis ranges are recomputed, and also relayed
    /// whenever any owned trace raises its own UpdateSources.
    /// </summary>
    public event EventHandler UpdateSources;

    /// <summary>
    /// Forwarded with the original sender, which is either this channel's Tags collection or one of
    /// its traces.
    /// </summary>
    public event EventHandler TagsChanged;

    /// <summary>
    /// Takes a fresh id from ConfigurationManager.NewId and otherwise builds the channel the same
    /// way as the main constructor.
    /// </summary>
    public ChannelModel(IChannelParent mode, int subplots)
      : this(mode, ConfigurationManager.NewId(), subplots)
    {
    }

    /// <summary>
    /// Indicates whether channel is sourcing measurements from a live instrument.
    /// </summary>
    public bool LiveSource { get; set; }

    /// <summary>
    /// Valid frequency range.
    /// Units: kHz.
    /// </summary>
    public readonly Range AbsoluteFrequencyRange_kHz = new Range(54000.0, 4100000.0);

    /// <summary>
    /// Valid measurement points per sweep range.
    /// </summary>
    public readonly Range MeasurementPointsRange = new Range(1.0, 4047.0);

    /// <summary>
    /// Valid DTF range.
    /// Units: meters. 
    /// </summary>
    public readonly Range AbsoluteDTFRange_m = new Range(1.0, 1000.0);

    /// <summary>
    /// Valid DTF velocity factor range.
    /// </summary>
    public readonly Range DTFVelocityFactorRange = new Range(0.01, 1.0);

    /// <summary>
    /// Valid DTF cable loss range.
    /// </summary>
    public readonly Range DTFCableLossRange = new Range(0.0, 100.0);

    /// <summary>
    /// Order matters here. Mode must be set before CreatePlot, which reads the AppState units.
    /// CreatePlot must run before Subplots is assigned, because the setter reads YAxes.Length and
    /// positions those axes.
    /// </summary>
    public ChannelModel(IChannelParent mode, string id, int subplots)
    {
      Mode = mode;
      Id = id;

      Tags = new ObservableCollection<string>();
      Tags.CollectionChanged += OnTagsChanged;

      Traces = new ReadOnlyCollection<TraceModel>(m_traces);

      CreatePlot();
      Subplots = subplots;

      mode.AppState.PropertyChanged += OnAppStatePropertyChanged;
    }

    public void Dispose()
    {
      foreach (TraceModel trace in Traces)
      {
        trace.Dispose();
      }

      Mode.AppState.PropertyChanged -= OnAppStatePropertyChanged;
    }

    #region Properties

    public string Id { get; private set; }

    /// <summary>
    /// Zero-based. Name shows it one-based, so Index 0 gives "Ch1".
    /// </summary>
    public int Index
    {
      get { return m_index; }
      set { Set(ref m_index, value, "Index"); }
    }

    public string Name
    {
      get { return "Ch" + (Index + 1); }
    }

    public string FullName
    {
      get { return Mode.Name + " - " + Name; }
    }

    public ObservableCollection<string> Tags { get; private set; }

    /// <summary>
    /// The array index is the subplot slot a trace's Subplot refers to, and each dictionary maps a
    /// unit to that slot's axis.
    /// </summary>
    public Dictionary<Unit, AxisModel>[] YAxes { get; private set; }

    public Dictionary<XAxisType, AxisModel> XAxes { get; private set; }

    /// <summary>
    /// Builds every axis up front and only toggles visibility later. X-axis keys are the XAxisType
    /// names. Y-axis keys append the slot index to the unit name, so dBm in slot 2 gets the key
    /// "dBm2" and each slot's axes stay distinct within the plot.
    /// </summary>
    private void CreatePlot()
    {
      Plot = new PlotModel();

      // axes

      XAxes = new Dictionary<XAxisType, AxisModel>();

      // The "g7" format shows up to seven significant digits, so large frequency values are not
      // cut short.
      XAxes[XAxisType.Frequency] = new AxisModel(
        new LinearAxis
        {
          Key = XAxisType.Frequency.ToString(),
          Title = Strings.T(Mode.AppState.FrequencyUnit.GetCategory().ToString()),
          Unit = Strings.T(Mode.AppState.FrequencyUnit.ToString()),
          Position = AxisPosition.Bottom,
          StringFormat = "g7",
        },
        Mode.AppState.FrequencyUnit);
      Plot.Axes.Add(XAxes[XAxisType.Frequency].Axis);

      XAxes[XAxisType.Distance] = new AxisModel(
        new LinearAxis
        {
          Key = XAxisType.Distance.ToString(),
          Title = Strings.T(Mode.AppState.DistanceUnit.GetCategory().ToString()),
          Unit = Strings.T(Mode.AppState.DistanceUnit.ToString()),
          Position = AxisPosition.Bottom,
        },
        Mode.AppState.DistanceUnit);
      Plot.Axes.Add(XAxes[XAxisType.Distance].Axis);

      // Starts at 0–10 in the current time unit. In auto mode UpdatePlotAxes later resets it to 10
      // seconds converted into that unit.
      XAxes[XAxisType.Time] = new AxisModel(
        new LinearAxis
        {
          Key = XAxisType.Time.ToString(),
          Title = Strings.T(Mode.AppState.TimeUnit.GetCategory().ToString()),
          Unit = Strings.T(Mode.AppState.TimeUnit.ToString()),
          Minimum = 0.0,
          Maximum = 10.0,
          Position = AxisPosition.Bottom,
        },
        Mode.AppState.TimeUnit);
      Plot.Axes.Add(XAxes[XAxisType.Time].Axis);

      foreach (AxisModel xAxis in XAxes.Values)
      {
        xAxis.PropertyChanged += OnXAxisPropertyChanged;
      }

      // Eight slots; the Subplots setter clamps every request to this length.
      YAxes = new Dictionary<Unit, AxisModel>[8];

      for (int i = 0; i < YAxes.Length; i++)
      {
        YAxes[i] = new Dictionary<Unit, AxisModel>();

        YAxes[i][Unit.dBm] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.dBm + "" + i,
            Title = Strings.T(Unit.dBm.GetCategory().ToString()),
            Unit = Strings.T(Unit.dBm.ToString()),
            Position = AxisPosition.Left,
            Minimum = -60.0,
            Maximum = 10.0
          },
          Unit.dBm);
        Plot.Axes.Add(YAxes[i][Unit.dBm].Axis);

        YAxes[i][Unit.VSWR] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.VSWR + "" + i,
            Title = Strings.T(Unit.VSWR.ToString()),
            Position = AxisPosition.Left,
            Minimum = 1.0,
            Maximum = 5.0
          },
          Unit.VSWR);
        Plot.Axes.Add(YAxes[i][Unit.VSWR].Axis);

        YAxes[i][Unit.Mag] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.Mag + "" + i,
            Title = Strings.T(Unit.Mag.GetCategory().ToString()),
            Unit = Strings.T(Unit.Mag.ToString()),
            Position = AxisPosition.Left,
            Minimum = -0.5,
            Maximum = 1.5
          },
        Unit.Mag);
        Plot.Axes.Add(YAxes[i][Unit.Mag].Axis);

        YAxes[i][Unit.dB] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.dB + "" + i,
            Title = Strings.T(Unit.dB.GetCategory().ToString()),
            Unit = Strings.T(Unit.dB.ToString()),
            Position = AxisPosition.Left,
            Minimum = -140.0,
            Maximum = 20.0
          },
          Unit.dB);
        Plot.Axes.Add(YAxes[i][Unit.dB].Axis);

        YAxes[i][Unit.dBc] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.dBc + "" + i,
            Title = Strings.T(Unit.dBc.GetCategory().ToString()),
            Unit = Strings.T(Unit.dBc.ToString()),
            Position = AxisPosition.Left,
            Minimum = -130.0,
            Maximum = 20.0
          },
          Unit.dBc);
        Plot.Axes.Add(YAxes[i][Unit.dBc].Axis);

        YAxes[i][Unit.dB_m] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.dB_m + "" + i,
            Title = Strings.T(Unit.dB_m.GetCategory().ToString()),
            Unit = Strings.T(Unit.dB_m.ToString()),
            Position = AxisPosition.Left,
            Minimum = 0.0,
            Maximum = 100.0
          },
          Unit.dB_m);
        Plot.Axes.Add(YAxes[i][Unit.dB_m].Axis);

        YAxes[i][Unit.V] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.V + "" + i,
            Title = Strings.T(Unit.V.GetCategory().ToString()),
            Unit = Strings.T(Unit.V.ToString()),
            Position = AxisPosition.Left,
            Minimum = 0.0,
            Maximum = 0.1,
          },
          Unit.V);
        Plot.Axes.Add(YAxes[i][Unit.V].Axis);

        YAxes[i][Unit.deg] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.deg + "" + i,
            Title = Strings.T(Unit.deg.GetCategory().ToString()),
            Unit = Strings.T(Unit.deg.ToString()),
            Position = AxisPosition.Left,
            Minimum = -200.0,
            Maximum = 200.0,

          },
          Unit.deg);
        Plot.Axes.Add(YAxes[i][Unit.deg].Axis);

        YAxes[i][Unit.rad] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.rad + "" + i,
            Title = Strings.T(Unit.rad.GetCategory().ToString()),
            Unit = Strings.T(Unit.rad.ToString()),
            Position = AxisPosition.Left,
            Minimum = -Math.PI,
            Maximum = Math.PI,

          },
          Unit.rad);
        Plot.Axes.Add(YAxes[i][Unit.rad].Axis);

        YAxes[i][Unit.Ph] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.Ph + "" + i,
            Title = Strings.T(Unit.Ph.GetCategory().ToString()),
            Position = AxisPosition.Left,
            Minimum = -1.0,
            Maximum = 1.0
          },
          Unit.Ph);
        Plot.Axes.Add(YAxes[i][Unit.Ph].Axis);

        YAxes[i][Unit.Real] = new AxisModel(
          new LinearAxis
          {
            Key = Unit.Real + "" + i,
            Title = Strings.T(Unit.Real.GetCategory().ToString()),
            Position = AxisPosition.Left,
            Minimum = -1.0,
            Maximum = 1.0
          },
          Unit.Real);
        Plot.Axes.Add(YAxes[i][Unit.Real].Axis);


        // Any change on any y axis is surfaced as a single "YAxes" property change on the channel.
        foreach (AxisModel yAxis in YAxes[i].Values)
        {
          yAxis.PropertyChanged += OnYAxisPropertyChanged;
        }
      }

      ((IPlotModel)Plot).Update(true);
    }

    /// <summary>
    /// Ranges are recomputed only when the change is IsAuto (or unnamed) and the axis has just
    /// become auto, so turning auto off keeps the current range. "XAxes" is raised in every case.
    /// </summary>
    private void OnXAxisPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "IsAuto")
      {
        AxisModel axisModel = sender as AxisModel;
        if (axisModel != null && axisModel.IsAuto)
        {
          UpdatePlotAxes();
        }
      }

      RaisePropertyChanged("XAxes");
    }

    private void OnYAxisPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      RaisePropertyChanged("YAxes");
    }

    public ReadOnlyCollection<TraceModel> Traces { get; private set; }
    public ReadOnlyCollection<MathModel> MathOperations { get; private set; }

    /// <summary>
    /// Index is set to the count before the add so it matches the trace's list position. Handlers
    /// are attached before FireUpdateSources, so the recomputed axes already include the new trace.
    /// </summary>
    public void AddTrace(TraceModel trace)
    {
      trace.Index = m_traces.Count;
      m_traces.Add(trace);

      trace.Plot = Plot;
      trace.TagsChanged += OnTagsChanged;
      trace.MarkerRemoved += OnMarkerRemoved;

      // Reapplying the requested count lets the effective count rise with the trace count, up to
      // the request.
      Subplots = m_subplotsRequested;

      trace.UpdateSources += OnTraceUpdateSources;

      FireUpdateSources();

      TraceAdded?.Invoke(this, new EventArgs<TraceModel>(trace));
    }

    private void OnTraceUpdateSources(object sender, EventArgs e)
    {
      FireUpdateSources();
    }

    /// <summary>
    /// An out-of-range index throws from the list indexer before anything changes. Later traces are
    /// renumbered, so removing index 1 from traces 0, 1, 2 turns the old 2 into 1. The trace is
    /// disposed only after TraceRemoved, so listeners still get a live trace.
    /// </summary>
    public void RemoveTrace(int index)
    {
      TraceModel trace = m_traces[index];
      m_traces.RemoveAt(index);

      for (int i = index; i < m_traces.Count; i++)
      {
        m_traces[i].Index = i;
      }

      trace.TagsChanged -= OnTagsChanged;
      trace.MarkerRemoved -= OnMarkerRemoved;
      trace.UpdateSources -= OnTraceUpdateSources;
      Subplots = m_subplotsRequested;

      FireUpdateSources();
      TraceRemoved?.Invoke(this, new EventArgs<TraceModel>(trace));

      trace.Dispose();
    }

    public IChannelParent Mode { get; private set; }

    public PlotModel Plot { get; set; }

    /// <summary>
    /// PlotModel for printing and saving.
    /// </summary>
    public PlotModel PrintVersion
    {
      get
      {
        PlotModel plotModel = new PlotModel();

        // Each trace's print model is emptied before its items are added here, since an OxyPlot
        // element can belong to only one PlotModel.
        foreach (TraceModel trace in m_traces.Where(t => t.IsVisible))
        {
          PlotModel tracePlotModel = trace.PrintVersion(false, null);

          List<Axis> copyAxes = tracePlotModel.Axes.ToList();
          foreach (Axis axis in tracePlotModel.Axes)
          {
            // An axis whose key is already in the combined plot is dropped, and that trace's
            // series bind to the existing axis by key.
            Axis plotAxis = plotModel.Axes.FirstOrDefault(a => a.Key == axis.Key);
            if (plotAxis == null)
            {
              if (axis.Position == AxisPosition.Left)
              {
                // Only axes from earlier traces are counted, because this trace's axes are added
                // after the loop. The first new left axis sees 0 left axes and stays left. Moved
                // axes go right and don't raise the left count, so a later trace's new left axis
                // sees 1 and moves right.
                var sameSide = plotModel.Axes.Where(a => a.Position == AxisPosition.Left);
                axis.Position = (sameSide.Count() % 2 == 0) ? AxisPosition.Left : AxisPosition.Right;
              }
            }
            else
            {
              copyAxes.Remove(axis);
            }
          }
          tracePlotModel.Axes.Clear();
          foreach (Axis axis in copyAxes)
          {
            plotModel.Axes.Add(axis);
          }

          List<OxyPlot.Series.Series> copySeries = tracePlotModel.Series.ToList();
          tracePlotModel.Series.Clear();
          foreach (OxyPlot.Series.Series series in copySeries)
          {
            plotModel.Series.Add(series);
          }

          List<Annotation> copyAnnotations = tracePlotModel.Annotations.ToList();
          tracePlotModel.Annotations.Clear();
          foreach (Annotation annotation in copyAnnotations)
          {
            plotModel.Annotations.Add(annotation);
          }
        }

        return plotModel;
      }
    }

    /// <summary>
    /// PlotData for saving.
    /// </summary>
    public PlotData PlotData
    {
      get
      {
        PlotData plotData = new PlotData();
        List<Limit> limits = new List<Limit>();

        foreach (TraceModel trace in m_traces)
        {
          PlotData tracePlotData = trace.PlotData;
          plotData.Traces.AddRange(tracePlotData.Traces);
          limits.AddRange(tracePlotData.Limits);
        }

        plotData.Limits.AddRange(limits.GroupBy(x => x.Id).Select(x => x.First()));

        return plotData;
      }
    }

    /// <summary>
    /// The number of subplots.
    /// </summary>
    public int Subplots
    {
      get
      {
        return m_subplots;
      }
      set
      {
        m_subplotsRequested = Math.Max(1, Math.Min(value, YAxes.Length));

        // Set returns false when the effective value is unchanged, and then no layout work is
        // done.
        if (Set(ref m_subplots, Math.Max(1, Math.Min(m_subplotsRequested, m_traces.Count)), "Subplots"))
        {
          for (int i = 0; i < YAxes.Length; i++)
          {
            foreach (AxisModel yAxis in YAxes[i].Values)
            {
              if (i < Subplots)
              {
                yAxis.Axis.IsAxisVisible = true;
                // Slots are stacked top-down. With 3 subplots each height is 1/3, so slot 0 starts
                // at 2/3 (top) and slot 2 starts at 0 (bottom). Slots at or above Subplots are
                // hidden.
                double height = 1.0 / Subplots;
                yAxis.Axis.StartPosition = (Subplots - 1 - i) * height;
                yAxis.Axis.EndPosition = yAxis.Axis.StartPosition + height;
              }
              else
              {
                yAxis.Axis.IsAxisVisible = false;
              }
            }
          }

          // Runs per trace in list order. A later trace in the same slot, or with another x-axis
          // type, hides the axes shown for an earlier one.
          foreach (TraceModel trace in m_traces)
          {
            SelectTraceAxes(trace);
          }

          FireUpdateSources();
        }
      }
    }

    /// <summary>
    /// Shows only the x axis of the trace's XAxis type and only the y axis matching its Format in
    /// slot trace.Subplot, which must lie within 0..7. Each shown axis is moved to the front of
    /// Plot.Axes.
    /// </summary>
    public void SelectTraceAxes(TraceModel trace)
    {
      foreach (var pair in XAxes)
      {
        pair.Value.Axis.IsAxisVisible = (pair.Key == trace.XAxis);
        if (pair.Value.Axis.IsAxisVisible)
        {
          Plot.Axes.Remove(pair.Value.Axis);
          try
          {
            Plot.Axes.Insert(0, pair.Value.Axis);//to make sure that it will be shown above the stacked areas
          }
          catch (Exception)
          {
          }
        }
      }

      foreach (KeyValuePair<Unit, AxisModel> pair in YAxes[trace.Subplot])
      {
        pair.Value.Axis.IsAxisVisible = (pair.Key == trace.Format);
        if (pair.Value.Axis.IsAxisVisible)
        {
          // The axis takes the trace's palette colour, chosen by Index modulo the palette length.
          pair.Value.Axis.AxislineColor = OxyColor.Parse(AppResources.TraceColors[trace.Index % AppResources.TraceColors.Length]);
          pair.Value.Axis.TitleColor = OxyColor.Parse(AppResources.TraceColors[trace.Index % AppResources.TraceColors.Length]);

          Plot.Axes.Remove(pair.Value.Axis);

          try
          {
            Plot.Axes.Insert(0, pair.Value.Axis);//to make sure that it will be shown above the stacked areas
          }
          catch (Exception)
          {
          }
        }
      }

      // Redraws on the main thread without refreshing the series data. If the view has been
      // disposed, the plot is detached from it instead.
      AppResources.MainThreadDispatcher.Invoke(() =>
      {
        try
        {
          Plot.InvalidatePlot(false);
        }
        catch (ObjectDisposedException)
        {
          ((IPlotModel)Plot).AttachPlotView(null);
        }
      });
    }

    /// <summary>
    /// Axes are updated before the event so listeners see the new ranges.
    /// </summary>
    private void FireUpdateSources()
    {
      UpdatePlotAxes();
      UpdateSources?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// DTF and DTP traces contribute the largest DTF range. Other traces widen a frequency union,
    /// using Range_kHz for IVA instruments and RxRange_kHz for others. For example, 100000–200000
    /// and 150000–300000 kHz give 100000–300000.
    /// </summary>
    private void UpdatePlotAxes()
    {
      double? dtfMax_m = null;
      Range frequencyRange_kHz = null;

      foreach (TraceModel trace in Traces)
      {
        if (trace.Type == MeasurementType.DTF ||
          trace.Type == MeasurementType.DTP)
        {
          dtfMax_m = !dtfMax_m.HasValue
            ? trace.DTFRange_m
            : Math.Max(dtfMax_m.Value, trace.DTFRange_m);
        }
        else
        {
          Range currentRange = trace.InstrumentType1 == InstrumentType.IVA
            ? trace.Range_kHz
            : trace.RxRange_kHz;

          if (frequencyRange_kHz == null)
          {
            // A copy is used so that widening the union never alters the trace's own range.
            frequencyRange_kHz = new Range(currentRange);
          }
          else
          {
            frequencyRange_kHz.Start = Math.Min(frequencyRange_kHz.Start, currentRange.Start);
            frequencyRange_kHz.End = Math.Max(frequencyRange_kHz.End, currentRange.End);
          }
        }
      }

      // Used when no DTF or DTP trace exists.
      if (dtfMax_m == null)
      {
        dtfMax_m = 100.0;
      }

      // Used when only DTF or DTP traces exist, or none; it matches AbsoluteFrequencyRange_kHz.
      if (frequencyRange_kHz == null)
      {
        frequencyRange_kHz = new Range(54000.0, 4100000.0);
      }

      {
        AxisModel axis = XAxes[XAxisType.Distance];

        // After a unit change the current range is converted first, so a manual range keeps the
        // same physical span. Auto mode then overwrites it.
        if (axis.Unit != Mode.AppState.DistanceUnit)
        {
          double start = Mode.AppState.DistanceUnit.Convert(axis.Range.Start, axis.Unit);
          double end = Mode.AppState.DistanceUnit.Convert(axis.Range.End, axis.Unit);
          axis.Range = new Range(start, end);
        }
        axis.Unit = Mode.AppState.DistanceUnit;

        if (axis.IsAuto)
        {
          // The auto range runs from zero to the largest DTF range, converted from metres.
          axis.Range = new Range(0.0, Units.Convert(Mode.AppState.DistanceUnit, dtfMax_m.Value, Unit.m));
        }
      }

      {
        AxisModel axis = XAxes[XAxisType.Frequency];

        if (axis.Unit != Mode.AppState.FrequencyUnit)
        {
          double start = Mode.AppState.FrequencyUnit.Convert(axis.Range.Start, axis.Unit);
          double end = Mode.AppState.FrequencyUnit.Convert(axis.Range.End, axis.Unit);
          axis.Range = new Range(start, end);
        }
        axis.Unit = Mode.AppState.FrequencyUnit;

        if (axis.IsAuto)
        {
          // The union is converted from kHz into the current frequency unit.
          axis.Range = new Range(Units.Convert(Mode.AppState.FrequencyUnit, frequencyRange_kHz.Start, Unit.kHz),
                               Units.Convert(Mode.AppState.FrequencyUnit, frequencyRange_kHz.End, Unit.kHz));
        }
      }

      {
        AxisModel axis = XAxes[XAxisType.Time];

        if (axis.Unit != Mode.AppState.TimeUnit)
        {
          double start = Mode.AppState.TimeUnit.Convert(axis.Range.Start, axis.Unit);
          double end = Mode.AppState.TimeUnit.Convert(axis.Range.End, axis.Unit);
          axis.Range = new Range(start, end);
        }
        axis.Unit = Mode.AppState.TimeUnit;

        if (axis.IsAuto)
        {
          axis.Range = new Range(0.0, Units.Convert(Mode.AppState.TimeUnit, 10.0, Unit.s));
        }
      }

      AppResources.MainThreadDispatcher.Invoke(() =>
      {
        try
        {
          Plot.InvalidatePlot(false);
        }
        catch (ObjectDisposedException)
        {
          ((IPlotModel)Plot).AttachPlotView(null);
        }
      });
    }

    /// <summary>
    /// Only the three unit properties, or an unnamed change meaning "all", trigger a recompute.
    /// </summary>
    private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (string.IsNullOrEmpty(e?.PropertyName) ||
        e.PropertyName == "TimeUnit" ||
        e.PropertyName == "FrequencyUnit" ||
        e.PropertyName == "DistanceUnit")
      {
        UpdatePlotAxes();
      }
    }

    /// <summary>
    /// The channel's own "Tags" property is raised only for its own collection; trace tag changes
    /// go out only through TagsChanged.
    /// </summary>
    private void OnTagsChanged(object sender, EventArgs e)
    {
      if (sender == Tags)
      {
        RaisePropertyChanged("Tags");
      }

      TagsChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Clears Reference on markers in every trace that pointed at the removed marker, including
    /// markers in other traces.
    /// </summary>
    private void OnMarkerRemoved(object sender, EventArgs<MarkerModel> e)
    {
      foreach (TraceModel trace in Traces)
      {
        foreach (MarkerModel marker in trace.Markers)
        {
          if (marker.Reference == e.Value)
          {
            marker.Reference = null;
          }
        }
      }
    }

    #endregion
  }
}
