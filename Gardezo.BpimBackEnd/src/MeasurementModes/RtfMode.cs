/*
 * Runs the RTF measurement mode, which does an optional return-loss (RL) sweep through the
 * reflectometer and then one distance-to-PIM (DTP) sweep per supported IM product, and turns each
 * estimator result into a MeasurementData event. Configure checks the hardware and state, builds
 * m_sweeps and the trace metadata (key 0 for RL, key i + 1 for IM sweep i), and stores
 * ConfigurationStatus, which Trigger and StartDtpCalibration require to be successful. Trigger
 * either starts the RL sweep, whose stop handler then calls StartSweeping, or calls StartSweeping
 * directly. Each DTP result handler publishes one trace and starts the next sweep by advancing
 * m_sweepIndex, and the calibration handler walks m_sweeps the same way. SweepState, m_sweepIndex
 * and m_sweeps are shared by all these steps, and every failure path goes through SweepFailed,
 * which switches the tones and synths off and publishes a finished measurement.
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
using Gardezo.RtfCore;
using System.Diagnostics;
using System.Globalization;

namespace Gardezo.BpimBackEnd.MeasurementModes;

/// <summary>
/// Mode state lives in the fields below. m_sweeps is rebuilt by each Configure, m_sweepIndex walks
/// it during measurement and calibration, and SweepState tells StopSweeping whether an RL sweep or
/// an IM sweep has to be stopped.
/// </summary>
internal class RtfMode : Mode
{
  /// <summary>
  /// Fraction of RtfMaxDistance_m at the far end of the range inside which a reported fault counts
  /// as an alias. With 300 m, the limit is 300 - 300 * 0.01 = 297 m.
  /// </summary>
  private const double ALIAS_WINDOW = 0.01;

  /// <summary>
  /// Position in m_sweeps of the sweep being measured or calibrated. The result handlers use it to
  /// pick the product and to key data under m_sweepIndex + 1. Configure, StartSweeping,
  /// StartRLSweep, StartDtpCalibration and the end of a calibration set it back to 0.
  /// </summary>
  private int m_sweepIndex;

  /// <summary>
  /// Set to RL by StartRLSweep, DTP by StartSweeping and Calibration by StartDtpCalibration. Stop
  /// paths, the last DTP result, the end of calibration and SweepFailed return it to Idle.
  /// </summary>
  public RtfSweepState SweepState { get; private set; }

  /// <summary>
  /// Configure sets it true and then clears it if any sweep needs calibration. StartSweeping clears
  /// it when it finds a sweep that requires calibration, and only a calibration pass that reaches
  /// the last sweep sets it true again.
  /// </summary>
  public bool RtfCalibrated { get; private set; }

  /// <summary>
  /// Replaced with a new list on each Configure that gets past the product loop. It holds one sweep
  /// per supported IM product, in RtfImProducts order, so it can be empty when only RL is measured.
  /// </summary>
  private List<DtpSweep> m_sweeps = new List<DtpSweep>();

  /// <summary>
  /// Estimator results of the latest accepted DTP result. Each result overwrites Standard, and
  /// Enhanced and Prony are reset to null unless that result supplies an estimate that passes the
  /// agreement check.
  /// </summary>
  private Dictionary<RtfResultsType, IEstimatorResults> m_pimResults = new Dictionary<RtfResultsType, IEstimatorResults>();

  /// <summary>
  /// Same layout as m_pimResults, for the latest RL result. It is rewritten on each RL result that
  /// has any estimator results.
  /// </summary>
  private Dictionary<RtfResultsType, IEstimatorResults> m_rlResults = new Dictionary<RtfResultsType, IEstimatorResults>();

  /// <summary>
  /// Cleared by Activate and set by Configure when the RTF hardware checks pass. Activate resets
  /// the state on a configure failure only when this flag is true.
  /// </summary>
  private bool m_rtfAvailable;

  public RtfMode(Instrument instrument)
    : base(ModeId.Rtf, instrument)
  {
  }

  /// <summary>
  /// Activation publishes cleared data, forces the RF off and configures without starting a sweep.
  /// It then either resets the instrument state or resets the data and subscribes the six
  /// transceiver handlers.
  /// </summary>
  public override async Task Activate()
  {
    // When InvokeRequired is true, the method re-runs itself through RunOnInstrumentThread and
    // awaits that call, so the body below runs only on the branch where InvokeRequired is false.
    // The other methods that check InvokeRequired follow the same pattern.
    if (InvokeRequired)
    {
      Task task = RunOnInstrumentThread(Activate);
      await task;
    }
    else
    {
      Active = true;
      m_rtfAvailable = false;
      SweepProgress = 0.0;
      SweepState = RtfSweepState.Idle;
      Paused = false;
      m_instrument.InstrumentLogger?.LogInfo("Activating RTF Mode");
      // The measurement is published before any hardware call, so listeners see this mode's empty
      // data even if the hardware steps below fail.
      MeasurementData data = new MeasurementData(true);
      OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
      try
      {
        // If either transmitter is off, both are powered, then the tones are forced off so
        // activation never leaves RF on.
        if (m_transceiver.Tx[TransmitterID.Tx1].State == IqaCore.TxState.Off || m_transceiver.Tx[TransmitterID.Tx2].State == IqaCore.TxState.Off)
          m_instrument.PowerAndBiasTransmitters();
        await SetTonesOn(tonesOn: false);
      }
      catch (Exception ex)
      {
        m_instrument.InstrumentLogger?.LogError("[RtfMode.Activate]", ex);
      }
      // Configure sets m_rtfAvailable and ConfigurationStatus. Both flags are read below to choose
      // between a reset, an error notification and normal activation.
      ModeConfigurationResult modeConfigurationResult = await Configure(false);
      // A failure while m_resettingState is set becomes a user-facing error notification. The
      // configure message is used, or an empty string when that message is null.
      if (!modeConfigurationResult.Configured && m_resettingState)
        m_instrument.AddNotification(null, new Notification(NotificationType.Error, "Error while activating RTF Mode", "Invalid Default State File", modeConfigurationResult.ConfigurationErrorMessage ?? ""));
      // The state is reset only when RTF hardware is usable and configuration still failed.
      // m_resettingState stops the reset from looping if the default state also fails, which is
      // reported on the branch above.
      if (!modeConfigurationResult.Configured && m_rtfAvailable && !m_resettingState)
      {
        m_instrument.InstrumentLogger?.LogWarning("Resetting State. Failed to configure when activating RTF mode. " + modeConfigurationResult.ConfigurationErrorMessage);
        // The flag is raised only for the duration of the awaited ResetState and is cleared after
        // it completes.
        m_resettingState = true;
        await m_instrument.ResetState();
        m_resettingState = false;
      }
      else
      {
        // Handlers are subscribed only on a successful (non-reset) activation. Deactivate removes
        // them unconditionally, which is harmless for handlers that were never added.
        await Reset();
        await ResetPeaks();
        // Each handler re-dispatches itself when InvokeRequired is true, so these events may be
        // raised on any thread.
        m_transceiver.Sweeper.Result += new EventHandler<SweepEventArgs>(OnTransceiverSweeperResult);
        m_transceiver.Sweeper.DtpResult += new EventHandler<DtpSweepEventArgs>(OnTransceiverSweeperDtpResult);
        m_transceiver.Sweeper.DtpCalibrationResult += new EventHandler<DtpCalibrationEventArgs>(OnTransceiverSweeperDtpCalibrationResult);
        m_transceiver.RangerReturnLossResult += new Reflectometer.ResultEventHandler(OnTransceiverRangerRlResult);
        m_transceiver.RangerReturnLossProgress += new Reflectometer.ProgressEventHandler(OnTransceiverRangerRlProgress);
        m_transceiver.RangerReturnLossStopped += new EventHandler<StoppedEventArgs>(OnTransceiverRangerRlStopped);
      }
    }
  }

  /// <summary>
  /// Handlers are removed first, so results that arrive while the tones and sweeps stop are no
  /// longer processed. The last event keeps the metadata but clears every peak.
  /// </summary>
  public override async Task Deactivate()
  {
    if (InvokeRequired)
    {
      Task task = RunOnInstrumentThread(Deactivate);
      await task;
    }
    else
    {
      Active = false;
      // Removal with a new delegate instance works because delegate equality compares the target
      // and the method, not the instance.
      m_transceiver.Sweeper.Result -= new EventHandler<SweepEventArgs>(OnTransceiverSweeperResult);
      m_transceiver.Sweeper.DtpResult -= new EventHandler<DtpSweepEventArgs>(OnTransceiverSweeperDtpResult);
      m_transceiver.Sweeper.DtpCalibrationResult -= new EventHandler<DtpCalibrationEventArgs>(OnTransceiverSweeperDtpCalibrationResult);
      m_transceiver.RangerReturnLossResult -= new Reflectometer.ResultEventHandler(OnTransceiverRangerRlResult);
      m_transceiver.RangerReturnLossProgress -= new Reflectometer.ProgressEventHandler(OnTransceiverRangerRlProgress);
      m_transceiver.RangerReturnLossStopped -= new EventHandler<StoppedEventArgs>(OnTransceiverRangerRlStopped);
      // Hardware stop failures are only logged, so the clearing measurement below is still
      // published.
      try
      {
        await SetTonesOn(false);
        await StopSweeping();
      }
      catch (Exception ex)
      {
        m_instrument.InstrumentLogger?.LogError("[RtfMode.Deactivate]", ex);
      }
      MeasurementData data = new MeasurementData(true)
      {
        Metadata = m_data.Metadata
      };
      // Each product that had a peak is written back as null, so listeners get an explicit clear
      // for every product instead of a missing key.
      foreach (Product key in m_data.Peak.Keys)
        data.Peak[key] = null;
      data.PeakRL = null;
      OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
    }
  }

  /// <summary>
  /// Stops all RF activity and publishes fresh data that keeps the current metadata. In Engineering
  /// use the previous peaks are also kept.
  /// </summary>
  public override async Task Reset()
  {
    if (InvokeRequired)
    {
      Task task = RunOnInstrumentThread(Reset);
      await task;
    }
    else
    {
      m_instrument.InstrumentLogger?.LogInfo("[RTF Mode] Reset");
      MeasurementData data = new MeasurementData(true);
      // Tones are switched off here because StopSweeping does not switch them off while SweepState
      // is RL.
      await SetTonesOn(false);
      await StopSweeping();
      // Synths are disabled here for the same reason: the RL branch of StopSweeping leaves them
      // untouched.
      m_transceiver.EnableSynths(false);
      data.Metadata = m_data.Metadata;
      // In factory use the previous peaks are carried over into the cleared data; otherwise they
      // are dropped.
      if (m_instrument.Use == Use.Engineering)
        data.Peak = new Dictionary<Product, MeasurementPoint>(m_data.Peak);
      OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
    }
  }

  /// <summary>
  /// Unlike Reset, this stops no hardware and builds its data with false instead of true. Only the
  /// peak entries and PeakRL are cleared.
  /// </summary>
  public override async Task ResetPeaks()
  {
    if (InvokeRequired)
    {
      Task task = RunOnInstrumentThread(ResetPeaks);
      await task;
    }
    else
    {
      m_instrument.InstrumentLogger?.LogInfo("[RTF Mode] Reset Peaks");
      MeasurementData data = new MeasurementData(false);
      foreach (Product key in m_data.Peak.Keys)
        data.Peak[key] = null;
      data.PeakRL = null;
      OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
    }
  }

  /// <summary>
  /// Trigger does not check InvokeRequired itself. Reset, ResetPeaks and StartSweeping each
  /// dispatch themselves, and StartRLSweep dispatches without being awaited.
  /// </summary>
  public override async Task Trigger()
  {
    m_instrument.InstrumentLogger?.LogInfo("[RTF Mode] Trigger");
    // Trigger refuses to run unless the last Configure succeeded; the error message carries the
    // stored reason.
    if (!ConfigurationStatus.Configured)
      throw new InvalidOperationException("Mode must be successfully configured before Trigger can be called. " + ConfigurationStatus.ConfigurationErrorMessage);
    // Reset stops any running sweep and disables the synths before the new run starts.
    await Reset();
    await ResetPeaks();
    // Trigger runs an RL sweep first when one is requested; its stop handler then starts the IM
    // sweeps. Otherwise the IM sweeps start directly.
    BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
    if (state.Rtf.RtfPerformReturnLossSweep)
      StartRLSweep();
    else
      await StartSweeping();
  }

  /// <summary>
  /// On the IM path StopSweeping already switches the tones off, so the second call repeats that
  /// step. On the RL path it is the only tone switch-off.
  /// </summary>
  public override async Task StopMeasurement()
  {
    if (InvokeRequired)
    {
      Task task = RunOnInstrumentThread(StopMeasurement);
      await task;
    }
    else
    {
      await StopSweeping();
      await SetTonesOn(false);
    }
  }

  /// <summary>
  /// Pause and resume have no effect in this mode and complete at once.
  /// </summary>
  public override Task PauseMeasurements()
  {
    return Task.CompletedTask;
  }

  public override Task ResumeMeasurements()
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// The CSV holds an info group, then one group per trace. IM traces get their power set points,
  /// and both trace kinds get enhanced tables when present, followed by the standard tables. Only
  /// points inside the trace's XRange are written.
  /// </summary>
  public override Task ExportPlotData(string pimUnits)
  {
    // Report building runs on a background task on a copy of m_data, so later measurements cannot
    // change the exported data. The returned task completes before the file is written, and write
    // errors are not reported.
    if (InvokeRequired)
      return RunOnInstrumentThread(() => ExportPlotData(pimUnits));
    MeasurementData data = new MeasurementData(m_data);
    Task.Run(() =>
    {
      // The folder is per instrument, from its Id and Model. CreateDirectory does nothing when the
      // folder already exists.
      string reportDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server", "Reports", $"{m_instrument.Id}-{m_instrument.Model}");
      Directory.CreateDirectory(reportDirectory);
      // The timestamp has one-second resolution, so two exports in the same second target the same
      // file name, and WriteAllText overwrites the earlier one.
      string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
      // Any unit string other than "dBc" is exported as dBm.
      Unit unit = pimUnits == "dBc" ? Unit.dBc : Unit.dBm;
      List<CsvGroup> groups = new List<CsvGroup>();
      CsvGroup infoGroup = new CsvGroup();
      infoGroup.Items.Add(new CsvProperty()
      {
        Name = "MeasurementType",
        Value = "RTF"
      });
      infoGroup.Items.Add(new CsvProperty()
      {
        Name = "Instrument",
        Value = m_instrument.Model + " (" + m_transceiver.SerialNumber + ")"
      });
      groups.Add(infoGroup);
      // Traces are told apart by their metadata Type rather than by key, even though Configure
      // puts RL at key 0 and IM at keys 1 and up.
      foreach (KeyValuePair<int, Segment<MeasurementPoint>> trace in data.Points)
      {
        if (data.Metadata[trace.Key].Type == MeasurementType.PIM)
        {
          CsvGroup group = new CsvGroup()
          {
            Name = $"{data.Metadata[trace.Key].Product} DTP Trace"
          };
          // The power set points are taken from the trace's first point, so an empty IM trace
          // would throw here.
          group.Items.Add(new CsvProperty()
          {
            Name = "P1 (dBm)",
            Value = trace.Value.Items[0].Tx[TransmitterID.Tx1].PowerSetPoint_dBm.ToString(CultureInfo.InvariantCulture)
          });
          group.Items.Add(new CsvProperty()
          {
            Name = "P2 (dBm)",
            Value = trace.Value.Items[0].Tx[TransmitterID.Tx2].PowerSetPoint_dBm.ToString(CultureInfo.InvariantCulture)
          });
          // Enhanced tables are added ahead of the standard ones, and only when an enhanced
          // segment exists under the same trace key.
          if (data.EnhancedPoints.TryGetValue(trace.Key, out Segment<MeasurementPoint> enhancedSegment))
          {
            CsvTable enhancedPeakTable = new CsvTable()
            {
              Name = "Peak - Enhanced"
            };
            enhancedPeakTable.Columns.Add("Distance (m)");
            enhancedPeakTable.Columns.Add("IM Power (" + pimUnits + ")");
            CsvTable enhancedDataTable = new CsvTable()
            {
              Name = "Data - Enhanced"
            };
            enhancedDataTable.Columns.Add("Distance (m)");
            enhancedDataTable.Columns.Add("IM Power (" + pimUnits + ")");
            // The -1000 start value is a floor; if no point falls within XRange, the peak row
            // reads distance 0 at -1000.
            PointD enhancedPeak = new PointD(0.0, -1000.0);
            foreach (MeasurementPoint point in enhancedSegment.Items)
            {
              if (data.Metadata[trace.Key].XRange.Contains(point.X))
              {
                // IM values are converted point by point with that point's own Tx set points, so
                // dBc is relative to the carrier powers in use at the time.
                double value = Gardezo.Platform.Units.Units.Convert(unit, point.Y, Unit.dBm, point.Tx[TransmitterID.Tx1].PowerSetPoint_dBm, point.Tx[TransmitterID.Tx2].PowerSetPoint_dBm);
                // InvariantCulture keeps the decimal separator independent of the machine locale,
                // and every numeric cell in the export uses it.
                enhancedDataTable.Data.Add(new string[] { point.X.ToString(CultureInfo.InvariantCulture), value.ToString(CultureInfo.InvariantCulture) });
                if (value > enhancedPeak.Y)
                {
                  enhancedPeak.X = point.X;
                  enhancedPeak.Y = value;
                }
              }
            }
            // The peak table always has exactly one row: the highest converted value in range, or
            // the floor value when none is in range.
            enhancedPeakTable.Data.Add(new string[] { enhancedPeak.X.ToString(CultureInfo.InvariantCulture), enhancedPeak.Y.ToString(CultureInfo.InvariantCulture) });
            group.Items.Add(enhancedPeakTable);
            group.Items.Add(enhancedDataTable);
          }
          CsvTable standardPeakTable = new CsvTable()
          {
            Name = "Peak - Standard"
          };
          standardPeakTable.Columns.Add("Distance (m)");
          standardPeakTable.Columns.Add("IM Power (" + pimUnits + ")");
          CsvTable standardDataTable = new CsvTable()
          {
            Name = "Data - Standard"
          };
          standardDataTable.Columns.Add("Distance (m)");
          standardDataTable.Columns.Add("IM Power (" + pimUnits + ")");
          // The standard peak uses the same -1000 floor, so a trace with no point in range exports
          // distance 0 at -1000.
          PointD standardPeak = new PointD(0.0, -1000.0);
          foreach (MeasurementPoint point in trace.Value.Items)
          {
            if (data.Metadata[trace.Key].XRange.Contains(point.X))
            {
              double value = Gardezo.Platform.Units.Units.Convert(unit, point.Y, Unit.dBm, point.Tx[TransmitterID.Tx1].PowerSetPoint_dBm, point.Tx[TransmitterID.Tx2].PowerSetPoint_dBm);
              standardDataTable.Data.Add(new string[] { point.X.ToString(CultureInfo.InvariantCulture), value.ToString(CultureInfo.InvariantCulture) });
              if (value > standardPeak.Y)
              {
                standardPeak.X = point.X;
                standardPeak.Y = value;
              }
            }
          }
          standardPeakTable.Data.Add(new string[] { standardPeak.X.ToString(CultureInfo.InvariantCulture), standardPeak.Y.ToString(CultureInfo.InvariantCulture) });
          group.Items.Add(standardPeakTable);
          group.Items.Add(standardDataTable);
          groups.Add(group);
        }
        else
        {
          CsvGroup group = new CsvGroup()
          {
            Name = "Return Loss Trace"
          };
          // RL values are written as they are, in dB, with no unit conversion. The peak is the
          // in-range point with the greatest Y.
          if (data.EnhancedPoints.TryGetValue(trace.Key, out Segment<MeasurementPoint> enhancedSegment))
          {
            CsvTable enhancedPeakTable = new CsvTable()
            {
              Name = "Peak - Enhanced"
            };
            enhancedPeakTable.Columns.Add("Distance (m)");
            enhancedPeakTable.Columns.Add("Loss (dB)");
            CsvTable enhancedDataTable = new CsvTable()
            {
              Name = "Data - Enhanced"
            };
            enhancedDataTable.Columns.Add("Distance (m)");
            enhancedDataTable.Columns.Add("Loss (dB)");
            PointD enhancedPeak = new PointD(0.0, -1000.0);
            foreach (MeasurementPoint point in enhancedSegment.Items)
            {
              if (data.Metadata[trace.Key].XRange.Contains(point.X))
              {
                enhancedDataTable.Data.Add(new string[] { point.X.ToString(CultureInfo.InvariantCulture), point.Y.ToString(CultureInfo.InvariantCulture) });
                if (point.Y > enhancedPeak.Y)
                {
                  enhancedPeak.X = point.X;
                  enhancedPeak.Y = point.Y;
                }
              }
            }
            enhancedPeakTable.Data.Add(new string[] { enhancedPeak.X.ToString(CultureInfo.InvariantCulture), enhancedPeak.Y.ToString(CultureInfo.InvariantCulture) });
            group.Items.Add(enhancedPeakTable);
            group.Items.Add(enhancedDataTable);
          }
          CsvTable standardPeakTable = new CsvTable()
          {
            Name = "Peak - Standard"
          };
          standardPeakTable.Columns.Add("Distance (m)");
          standardPeakTable.Columns.Add("Loss (dB)");
          CsvTable standardDataTable = new CsvTable()
          {
            Name = "Data - Standard"
          };
          standardDataTable.Columns.Add("Distance (m)");
          standardDataTable.Columns.Add("Loss (dB)");
          PointD standardPeak = new PointD(0.0, -1000.0);
          foreach (MeasurementPoint point in trace.Value.Items)
          {
            if (data.Metadata[trace.Key].XRange.Contains(point.X))
            {
              standardDataTable.Data.Add(new string[] { point.X.ToString(CultureInfo.InvariantCulture), point.Y.ToString(CultureInfo.InvariantCulture) });
              if (point.Y > standardPeak.Y)
              {
                standardPeak.X = point.X;
                standardPeak.Y = point.Y;
              }
            }
          }
          standardPeakTable.Data.Add(new string[] { standardPeak.X.ToString(CultureInfo.InvariantCulture), standardPeak.Y.ToString(CultureInfo.InvariantCulture) });
          group.Items.Add(standardPeakTable);
          group.Items.Add(standardDataTable);
          groups.Add(group);
        }
      }
      // Groups are serialized in insertion order: the info group first, then the traces in the
      // enumeration order of data.Points.
      string csv = CsvUtils.Serialize(groups);
      string fileName = "RTF_" + timestamp + ".csv";
      File.WriteAllText(Path.Combine(reportDirectory, fileName), csv);
    });
    return Task.CompletedTask;
  }

  /// <summary>
  /// Checks a proposed ModeConfiguration without touching hardware or instrument state. It repeats
  /// Configure's checks on m instead of on the stored state, and it succeeds on the first IM
  /// product for which a sweep can be built, or else on a valid RL-only request.
  /// </summary>
  public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
  {
    ModeConfigurationResult result = new ModeConfigurationResult();
    TransceiverConfiguration configuration = m_transceiver.Configuration;
    // A Pimlocator instrument, or a transceiver with no RTF models configured, is rejected before
    // any field of m is read.
    if (m_instrument.InstrumentType == InstrumentType.Pimlocator || configuration.RTF.Count == 0)
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "RTF is not supported by this instrument.";
      return result;
    }
    if (m_transceiver.RangerModel == null)
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "No RTF is currently connected to the instrument.";
      return result;
    }
    // The connected model must be one of the configured RTF keys. The error lists all supported
    // keys, separated by commas.
    if (!configuration.RTF.Keys.Contains(m_transceiver.RangerModel))
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = $"The connected RTF is not supported by this instrument. This instrument supports {string.Join(", ", configuration.RTF.Keys)}";
      return result;
    }
    if (!m.RtfPort.HasValue)
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "RTF port has not been defined. Please select a Port for the RTF.";
      return result;
    }
    // Tx and Rx start as the same RtfPort. rxPort is overwritten later by the TryGetValue out
    // argument in the band loop.
    FrontPort txPort = m.RtfPort.Value;
    FrontPort rxPort = m.RtfPort.Value;
    // The velocity factor must lie in (0, 1]. For example, 0.0 and 1.2 are rejected and 1.0 is
    // accepted. The max distance only has to be non-negative, so 0 m passes.
    if (!m.RtfVelocityFactor.HasValue || m.RtfVelocityFactor.Value <= 0.0 || m.RtfVelocityFactor.Value > 1.0)
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "A value between 0 and 1 is required for Velocity Factor";
      return result;
    }
    if (!m.RtfMaxDistance_m.HasValue || m.RtfMaxDistance_m.Value < 0.0)
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "Max Distance is required";
      return result;
    }
    if (!m.Tx1Power_dBm.HasValue || !m.Tx2Power_dBm.HasValue)
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "Tx Power Setpoint is required";
      return result;
    }
    if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(rxPort) || !m.TestPortCableLosses_dB.ContainsKey(txPort))
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = "TestPort Cable Loss is required";
      return result;
    }
    // Both DUT powers are computed with the Tx port loss; since tx and rx are the same port here,
    // this is the only loss involved.
    double tx1DutPower_dBm = m.Tx1Power_dBm.Value + m.TestPortCableLosses_dB[txPort];
    double tx2DutPower_dBm = m.Tx2Power_dBm.Value + m.TestPortCableLosses_dB[txPort];
    // Power limits come from the first configured band only; FirstOrDefault on an empty band set
    // would yield a default pair.
    KeyValuePair<string, InstrumentConfiguration.BandData> bandPair = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
    Gardezo.Platform.Range range1 = bandPair.Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm;
    bandPair = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
    Gardezo.Platform.Range range2 = bandPair.Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm;
    // The cable loss is added to the set point, not subtracted. Example: a 40 dBm set point with
    // 0.5 dB loss checks 40.5 dBm against the Tx1 range.
    if (!range1.Contains(tx1DutPower_dBm) || !range2.Contains(tx2DutPower_dBm))
    {
      result.Configured = false;
      result.ConfigurationErrorMessage = $"Transmit power plus test port cable loss must be within the range {range1}dBm";
      return result;
    }
    // The IM checks run only when both Tx ranges are supplied. Otherwise the method goes straight
    // to the RL-only check.
    if (m.RtfTx1FrequencyRange_kHz != null && m.RtfTx2FrequencyRange_kHz != null)
    {
      foreach (Product rtfImProduct in m.Products)
      {
        if (rtfImProduct != null)
        {
          // Each front-end Rx band is tried with the port that m.RxPorts maps to it, and the band
          // must list that port.
          foreach (KeyValuePair<string, FrontEndConfiguration.RxBand> rxBand in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
          {
            // Validation succeeds on the first IM product that produces a sweep on a matching Rx
            // band. A sweep that throws is only logged, and the loop goes on to try the next
            // candidate.
            if (m.RxPorts.TryGetValue(rxBand.Key, out rxPort) && rxBand.Value.Ports.Contains(rxPort) && rtfImProduct.Type == ProductType.IM)
            {
              try
              {
                Dictionary<TransmitterID, double> dutPowers_dBm = new Dictionary<TransmitterID, double>()
                {
                  [TransmitterID.Tx1] = tx1DutPower_dBm,
                  [TransmitterID.Tx2] = tx2DutPower_dBm
                };
                // The requested Tx ranges are intersected with the instrument's RTF Tx ranges
                // before they are passed to GetOptimalSweep.
                Gardezo.Platform.Range intersect1 = new Gardezo.Platform.Range(m.RtfTx1FrequencyRange_kHz.Start, m.RtfTx1FrequencyRange_kHz.End).Intersect(m_instrument.InstrumentConfiguration.Rtf.Tx1FrequencyRange_kHz);
                Gardezo.Platform.Range intersect2 = new Gardezo.Platform.Range(m.RtfTx2FrequencyRange_kHz.Start, m.RtfTx2FrequencyRange_kHz.End).Intersect(m_instrument.InstrumentConfiguration.Rtf.Tx2FrequencyRange_kHz);
                Dictionary<TransmitterID, Gardezo.Platform.Range> dictionary = new Dictionary<TransmitterID, Gardezo.Platform.Range>()
                {
                  {
                    TransmitterID.Tx1,
                    intersect1
                  },
                  {
                    TransmitterID.Tx2,
                    intersect2
                  }
                };
                // Only whether this call throws matters. The sweep it returns is discarded, and
                // success returns immediately.
                DtpSweep.GetOptimalSweep(new Measurement(rtfImProduct, txPort, rxPort, rxBand.Value.Switch), dictionary, rxBand.Value.FrequencyRange_kHz, configuration.RTF[m_transceiver.RangerModel].DTPSweepResolution_kHz, m.RtfVelocityFactor.Value, m.RtfMaxDistance_m.Value, dutPowers_dBm, m_instrument.CustomFeatures.GalvorioPimFinder, m_instrument.CustomFeatures.GalvorioPimFinder);
                result.Configured = true;
                return result;
              }
              catch (Exception ex)
              {
                m_instrument.InstrumentLogger?.LogError("[RTFMode] Error validating configuration.", ex);
              }
            }
          }
        }
      }
    }
    // Reached when no IM sweep validated: a configuration is still accepted if it asks for a valid
    // RL sweep alone.
    if (m.RtfPerformReturnLossSweep.HasValue && m.RtfPerformReturnLossSweep.Value)
    {
      // The requested RL range must be contained in the instrument's RL range. The message quotes
      // both ranges in kHz.
      if (!m_instrument.InstrumentConfiguration.Rtf.ReturnLossFrequencyRange_kHz.Contains(m.RtfRlFrequencyRange_kHz))
      {
        result.Configured = false;
        result.ConfigurationErrorMessage = $"RL Sweep frequency range ({m.RtfRlFrequencyRange_kHz}kHz) is invalid. Valid sweeps are within the range ({m_instrument.InstrumentConfiguration.Rtf.ReturnLossFrequencyRange_kHz}kHz)";
        return result;
      }
      result.Configured = true;
      return result;
    }
    // Reached when neither an IM sweep nor an RL-only request validated.
    result.Configured = false;
    result.ConfigurationErrorMessage = "No valid RTF measurements generated with this configuration";
    return result;
  }

  /// <summary>
  /// Every return path stores its result in ConfigurationStatus before returning, so Trigger,
  /// StartSweeping and StartDtpCalibration see the latest outcome. An exception rethrown from the
  /// product loop leaves the previous status in place.
  /// </summary>
  protected override async Task<ModeConfigurationResult> Configure(bool startSweep)
  {
    if (InvokeRequired)
      return await RunOnInstrumentThread(() => Configure(startSweep));
    // The result starts as configured, and each failing check below flips it and returns early.
    ModeConfigurationResult configurationResult = new ModeConfigurationResult()
    {
      Configured = true
    };
    TransceiverConfiguration transceiverConfiguration = m_transceiver.Configuration;
    // Set before the checks so that Activate can tell "RTF present but misconfigured", which
    // triggers a state reset, apart from "RTF unavailable", which does not.
    m_rtfAvailable = true;
    if (m_instrument.InstrumentType == InstrumentType.Pimlocator || transceiverConfiguration.RTF.Count == 0)
    {
      m_rtfAvailable = false;
      configurationResult.Configured = false;
      configurationResult.ConfigurationErrorMessage = "RTF is not supported by this instrument.";
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    if (m_transceiver.RangerModel == null)
    {
      m_rtfAvailable = false;
      configurationResult.Configured = false;
      configurationResult.ConfigurationErrorMessage = "No RTF is currently connected to the instrument.";
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    if (!transceiverConfiguration.RTF.ContainsKey(m_transceiver.RangerModel))
    {
      m_rtfAvailable = false;
      configurationResult.Configured = false;
      configurationResult.ConfigurationErrorMessage = $"The connected RTF is not supported by this instrument. This instrument supports {string.Join(", ", (IEnumerable<string>) transceiverConfiguration.RTF.Keys)}";
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    // The RTF must report PowerOn. Any other state counts as unavailable, so Activate will not
    // reset the state for it.
    if (m_transceiver.RangerStatus != IqaCore.Ranger.State.PowerOn)
    {
      m_rtfAvailable = false;
      configurationResult.Configured = false;
      configurationResult.ConfigurationErrorMessage = $"RTF Power is not On. Current state is {m_transceiver.RangerStatus}";
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    // The data is built here but only receives its metadata and is published at the end, after
    // every check has passed.
    MeasurementData data = new MeasurementData(true);
    // Any running sweep is stopped before the ports, powers and sweep list are reprogrammed.
    await StopSweeping();
    // Engineering use reads m_instrument.State, and every other use reads ProductionState.
    BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
    BpimState.TxState stateTx1 = state.Tx[TransmitterID.Tx1];
    BpimState.TxState stateTx2 = state.Tx[TransmitterID.Tx2];
    BpimState.RtfState stateRtf = state.Rtf;
    // Unlike ValidateConfiguration, this check runs whether or not an RL sweep is requested.
    if (!m_instrument.InstrumentConfiguration.Rtf.ReturnLossFrequencyRange_kHz.Contains(stateRtf.RtfRlFrequencyRange_kHz))
    {
      configurationResult.Configured = false;
      configurationResult.ConfigurationErrorMessage = $"RL Sweep frequency range ({stateRtf.RtfRlFrequencyRange_kHz}kHz) is invalid. Valid sweeps are within the range ({m_instrument.InstrumentConfiguration.Rtf.ReturnLossFrequencyRange_kHz}kHz)";
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    List<DtpSweep> dtpSweeps = new List<DtpSweep>();
    FrontPort rtfTxPort;
    FrontPort rtfRxPort;
    // The PimLocator state carries separate Tx and Rx ports; otherwise one RtfPort serves both
    // directions.
    if (state.PimLocator)
    {
      rtfTxPort = state.Rtf.RtfTxPort;
      rtfRxPort = state.Rtf.RtfRxPort;
    }
    else
    {
      rtfTxPort = state.Rtf.RtfPort;
      rtfRxPort = state.Rtf.RtfPort;
    }
    // The switch comes from the first front-end Rx band. First throws when there are no Rx bands.
    KeyValuePair<string, FrontEndConfiguration.RxBand> rxBandPair = m_instrument.Bpim.FrontEnd.Configuration.RxBands.First();
    RxSwitch rxSwitch = rxBandPair.Value.Switch;
    // Missing cable losses default to 0 dB and are written back into the state, so later lookups
    // for these ports cannot miss.
    if (!state.TestPortCableLosses_dB.ContainsKey(rtfTxPort))
      state.TestPortCableLosses_dB[rtfTxPort] = 0.0;
    KeyValuePair<string, InstrumentConfiguration.BandData> bandPair = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
    if (!bandPair.Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(stateTx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[rtfTxPort])
      || !m_instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(stateTx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[rtfTxPort]))
    {
      configurationResult.Configured = false;
      // The message quotes the larger of the two set points and the Tx1 range. Example: Tx1 at 43
      // dBm and Tx2 at 40 dBm report 43 dBm.
      double maxPowerSetpoint_dBm = stateTx1.PowerSetpoint_dBm > stateTx2.PowerSetpoint_dBm ? stateTx1.PowerSetpoint_dBm : stateTx2.PowerSetpoint_dBm;
      bandPair = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
      configurationResult.ConfigurationErrorMessage = string.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm", maxPowerSetpoint_dBm, state.TestPortCableLosses_dB[rtfTxPort], bandPair.Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm);
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    // The set point and the Tx port cable loss are passed separately. Both transmitters use the Tx
    // port loss.
    m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(stateTx1.PowerSetpoint_dBm, state.TestPortCableLosses_dB[rtfTxPort]);
    m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(stateTx2.PowerSetpoint_dBm, state.TestPortCableLosses_dB[rtfTxPort]);
    if (!state.TestPortCableLosses_dB.ContainsKey(rtfRxPort))
      state.TestPortCableLosses_dB[rtfRxPort] = 0.0;
    // The receive side uses the loss of the Rx port, which may differ from the Tx port in the
    // PimLocator state.
    m_transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rtfRxPort];
    Gardezo.Platform.Range monitorPortRangeKhz;
    // The monitor port range is the receive range that GetOptimalSweep is given below, so an empty
    // range makes RTF unusable.
    if (!transceiverConfiguration.Rx.MonitorPortRange_kHz.IsEmpty)
    {
      monitorPortRangeKhz = transceiverConfiguration.Rx.MonitorPortRange_kHz;
    }
    else
    {
      configurationResult.Configured = false;
      configurationResult.ConfigurationErrorMessage = "Invalid Monitor Port Range. This instrument is not configured to support RTF";
      this.ConfigurationStatus = configurationResult;
      return configurationResult;
    }
    // The loop order sets the order of m_sweeps, and therefore which metadata key (index + 1) each
    // product gets.
    foreach (Product rtfImProduct in stateRtf.RtfImProducts)
    {
      if (rtfImProduct != null)
      {
        // Products that the connected RTF does not support are skipped with a warning rather than
        // failing configuration, so an empty m_sweeps can still count as configured.
        if (!transceiverConfiguration.RTF[m_transceiver.RangerModel].Products.Contains(rtfImProduct.Name))
          m_instrument.InstrumentLogger?.LogWarning("The connected RTF (" + m_transceiver.RangerModel + ") does not support " + rtfImProduct.Name);
        else if (rtfImProduct.Type == ProductType.IM)
        {
          try
          {
            Dictionary<TransmitterID, double> dutPowers_dBm = new Dictionary<TransmitterID, double>();
            // DUT power is the set point plus the Tx port loss. For example, 43 dBm with 0.5 dB
            // loss gives 43.5 dBm.
            dutPowers_dBm[TransmitterID.Tx1] = stateTx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[rtfTxPort];
            dutPowers_dBm[TransmitterID.Tx2] = stateTx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[rtfTxPort];
            Gardezo.Platform.Range intersect1 = new Gardezo.Platform.Range(stateRtf.RtfTx1FrequencyRange_kHz.Start, stateRtf.RtfTx1FrequencyRange_kHz.End).Intersect(m_instrument.InstrumentConfiguration.Rtf.Tx1FrequencyRange_kHz);
            Gardezo.Platform.Range intersect2 = new Gardezo.Platform.Range(stateRtf.RtfTx2FrequencyRange_kHz.Start, stateRtf.RtfTx2FrequencyRange_kHz.End).Intersect(m_instrument.InstrumentConfiguration.Rtf.Tx2FrequencyRange_kHz);
            Dictionary<TransmitterID, Gardezo.Platform.Range> dictionary = new Dictionary<TransmitterID, Gardezo.Platform.Range>()
            {
              {
                TransmitterID.Tx1,
                intersect1
              },
              {
                TransmitterID.Tx2,
                intersect2
              }
            };
            Measurement measurement = new Measurement(rtfImProduct, rtfTxPort, rtfRxPort, rxSwitch);
            double dtpSweepResolutionKhz = transceiverConfiguration.RTF[m_transceiver.RangerModel].DTPSweepResolution_kHz;
            DtpSweep optimalSweep = DtpSweep.GetOptimalSweep(measurement, dictionary, monitorPortRangeKhz, dtpSweepResolutionKhz, stateRtf.RtfVelocityFactor, stateRtf.RtfMaxDistance_m, dutPowers_dBm, m_instrument.CustomFeatures.GalvorioPimFinder, m_instrument.CustomFeatures.GalvorioPimFinder);
            ((Sweep) optimalSweep).HardwareAveraging = (ushort) 64;
            dtpSweeps.Add(optimalSweep);
            m_instrument.InstrumentLogger?.LogInfo($"Created DTPSweep: {optimalSweep}");
          }
          catch (AggregateException ex)
          {
            // Only point-count and Rx-range failures are turned into a user-facing configuration
            // error; any other inner exception is rethrown to the caller.
            foreach (Exception innerException in ex.InnerExceptions)
            {
              if (innerException is DtpSweep.PointCountException || innerException is PimSweep.RxRangeException)
              {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage = "The selected transmit frequency ranges do not generate a valid " + rtfImProduct.Name + " sweep. Please increase one or both of the tx sweep ranges.";
                this.ConfigurationStatus = configurationResult;
                return configurationResult;
              }
            }
            throw;
          }
        }
      }
    }
    // The list is replaced only after the product loop has finished. Any early return inside the
    // loop leaves the previous m_sweeps and m_sweepIndex untouched.
    this.m_sweeps = dtpSweeps;
    this.m_sweepIndex = 0;
    if (this.m_sweeps.Count > 0)
    {
      // The reference Rx port is taken from the first sweep, and every other sweep is compared
      // with it.
      rtfRxPort = this.m_sweeps[0].Measurement.RxPort;
      foreach (DtpSweep sweep in this.m_sweeps)
      {
        // All sweeps must share one receive port, because SetPorts below applies a single
        // Tx/Rx/switch routing for the whole run.
        if (sweep.Measurement.RxPort != rtfRxPort)
        {
          configurationResult.Configured = false;
          configurationResult.ConfigurationErrorMessage = "Invalid port configuration. Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
          this.ConfigurationStatus = configurationResult;
          return configurationResult;
        }
        // Above 200 points the enhanced estimator is not available. The operator is warned here,
        // but the configuration still succeeds.
        if (((Sweep) sweep).PointCount > 200)
          m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Enhanced Data Unavailable", "Distance to PIM Enhanced Data Unavailable", $"Enhanced data will be unavailable for {((PimSweep) sweep).Measurement.Product.Name} with the current settings. Reduce max distance or sweep range if enhanced data is required"));
      }
    }
    configurationResult.Configured = true;
    // Set true first, then cleared in the metadata loop below when any sweep needs calibration.
    this.RtfCalibrated = true;
    // Metadata slot 0 is the return-loss trace; IM sweeps follow from slot 1, in the same order as
    // m_sweeps.
    data.Metadata[0] = new MeasurementMetadata(MeasurementType.RL, (Product) null, 1, false, new Gardezo.Platform.Range(0.0, stateRtf.RtfMaxDistance_m));
    for (int index = 0; index < this.m_sweeps.Count; ++index)
    {
      Product product = ((PimSweep) this.m_sweeps[index]).Measurement.Product;
      // Each IM entry records the sweep's point count, the swept transmitter and the Tx step, so
      // listeners can size and label the trace before results arrive.
      data.Metadata[index + 1] = new MeasurementMetadata(MeasurementType.PIM, product, ((Sweep) this.m_sweeps[index]).PointCount, false, new Gardezo.Platform.Range(0.0, stateRtf.RtfMaxDistance_m), new TransmitterID?(((PimSweep) this.m_sweeps[index]).TxSweepID), new double?(((PimSweep) this.m_sweeps[index]).TxStep_kHz));
      // RtfCalibrated is false if any sweep needs calibration; StartSweeping rechecks this and
      // refuses to run.
      if (m_transceiver.Sweeper.DtpCalibration.CalibrationRequired(this.m_sweeps[index], transceiverConfiguration.RTF[m_transceiver.RangerModel].DTPCalDuration_hrs))
        this.RtfCalibrated = false;
    }
    // When sweeps exist, the routing comes from the first sweep. Otherwise the state ports and the
    // first Rx band's switch worked out above are used.
    if (this.m_sweeps.Count > 0)
    {
      rtfTxPort = this.m_sweeps[0].Measurement.Tx1Port;
      rtfRxPort = this.m_sweeps[0].Measurement.RxPort;
      rxSwitch = this.m_sweeps[0].Measurement.RxSwitch;
    }
    m_instrument.Bpim.SetPorts(rtfTxPort, rtfRxPort, rxSwitch);
    // The published data carries only metadata. ConfigurationStatus is stored after the event, so
    // listeners that run inside it still see the previous status.
    OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
    this.ConfigurationStatus = configurationResult;
    return configurationResult;
  }

  /// <summary>
  /// Prepares for an RL run by disabling the synths and setting SweepProgress, SweepState and
  /// m_sweepIndex, then starts the reflectometer. Progress, result and stop arrive through the
  /// three Ranger handlers.
  /// </summary>
  private void StartRLSweep()
  {
    if (InvokeRequired)
    {
      // The dispatch is not awaited, because this method returns void.
      RunOnInstrumentThread(StartRLSweep);
    }
    else
    {
      // Synths are switched off before the reflectometer sweep starts. StartSweeping enables them
      // again for the IM sweeps.
      m_transceiver.EnableSynths(false);
      BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
      Gardezo.Platform.Range rlFrequencyRangeKhz = state.Rtf.RtfRlFrequencyRange_kHz;
      double range_m = state.Rtf.RtfMaxDistance_m;
      // The reflectometer is given the padded distance from CalculateMaxDistance_m, while the
      // alias window and plot range use the unpadded RtfMaxDistance_m.
      double calculatedMaxDistance_m = CalculateMaxDistance_m(range_m);
      double velocityFactor = state.Rtf.RtfVelocityFactor;
      SweepProgress = 0.0;
      SweepState = RtfSweepState.RL;
      m_sweepIndex = 0;
      m_transceiver.StartReturnLossSweep(rlFrequencyRangeKhz, calculatedMaxDistance_m, velocityFactor, true, false, true, m_instrument.CustomFeatures.GalvorioPimFinder, m_instrument.CustomFeatures.GalvorioPimFinder);
    }
  }

  /// <summary>
  /// SweepState is set to Idle before the stop request, so a StopSweeping that arrives meanwhile
  /// takes the IM path.
  /// </summary>
  private void StopRLSweep()
  {
    if (InvokeRequired)
    {
      RunOnInstrumentThread(StopRLSweep);
    }
    else
    {
      SweepState = RtfSweepState.Idle;
      m_transceiver.StopReturnLossSweep();
    }
  }

  /// <summary>
  /// Starts only the first IM sweep. OnTransceiverSweeperDtpResult chains each following sweep. The
  /// guards run in order: empty list, configuration, sweeper busy, RTF model, calibration. Only the
  /// configuration, RTF-model and calibration failures notify the user.
  /// </summary>
  private async Task StartSweeping()
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      // This dispatch goes through m_instrument.RunOnInstrumentThread, whereas the other methods
      // call the mode's own RunOnInstrumentThread.
      await rtfMode.m_instrument.RunOnInstrumentThread(new Func<Task>(rtfMode.StartSweeping));
    }
    else
    {
      // With no IM sweeps there is nothing to do, and no notification is raised.
      if (rtfMode.m_sweeps.Count < 1)
        return;
      // Because the empty-list check comes first, an unconfigured mode with no sweeps returns
      // silently.
      if (!rtfMode.ConfigurationStatus.Configured)
      {
        rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", rtfMode.ConfigurationStatus.ConfigurationErrorMessage));
        rtfMode.m_instrument.InstrumentLogger?.LogWarning("[RTFMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured. " + rtfMode.ConfigurationStatus.ConfigurationErrorMessage);
      }
      else if (rtfMode.m_transceiver.Sweeper.Running)
      {
        rtfMode.m_instrument.InstrumentLogger?.LogWarning("[RTFMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
      }
      else
      {
        string rangerModel = rtfMode.m_transceiver.RangerModel;
        // A missing or empty model name stops the start before the calibration lookup, which
        // indexes the RTF table by this name.
        if (string.IsNullOrEmpty(rangerModel))
        {
          rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "RTF Error", "Unable to perform measurement", "Please check the RTF is connected"));
          rtfMode.m_instrument.InstrumentLogger?.LogWarning("[RTFMode.StartSweeping] Cannot start sweeping. RTF Model is null");
        }
        else
        {
          foreach (DtpSweep sweep in rtfMode.m_sweeps)
          {
            // A single expired calibration blocks the whole sequence before any RF is enabled, and
            // marks the mode as uncalibrated.
            if (rtfMode.m_transceiver.Sweeper.DtpCalibration.CalibrationRequired(sweep, rtfMode.m_transceiver.Configuration.RTF[rangerModel].DTPCalDuration_hrs))
            {
              rtfMode.RtfCalibrated = false;
              await rtfMode.SweepFailed(new Exception("DTP Calibration required for " + ((PimSweep) sweep).Measurement.Product.Name + " sweep"));
              return;
            }
          }
          // Synths are enabled before the tones are programmed and switched on.
          rtfMode.m_transceiver.EnableSynths(true);
          // The synths are given 20 ms to settle before tones are programmed. The same delay
          // appears whenever synths are toggled next to tones.
          await Task.Delay(20);
          try
          {
            rtfMode.m_sweepIndex = 0;
            rtfMode.SweepState = RtfSweepState.DTP;
            rtfMode.SweepProgress = 0.0;
            // Calibration is looked up per sweep just before it starts, because
            // CalibrationRequired was checked for every sweep above and stored calibrations can
            // expire after DTPCalDuration_hrs.
            rtfMode.m_sweeps[rtfMode.m_sweepIndex].Calibration = rtfMode.m_transceiver.Sweeper.DtpCalibration.GetSweepCalibration(rtfMode.m_sweeps[rtfMode.m_sweepIndex], rtfMode.m_transceiver.Configuration.RTF[rangerModel].DTPCalDuration_hrs);
            // The swept transmitter is parked at the start of its range for Tx1 and at the end for
            // Tx2; the other transmitter sits at the fixed frequency. This must match what the
            // sweeper expects for the first point.
            rtfMode.m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID == TransmitterID.Tx1 ? rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxRange_kHz.Start : rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxFixed_kHz;
            rtfMode.m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID == TransmitterID.Tx2 ? rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxRange_kHz.End : rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxFixed_kHz;
            await rtfMode.SetTonesOn(true);
            // StartSweep only starts the sweep. Its progress arrives through
            // OnTransceiverSweeperResult and its data through OnTransceiverSweeperDtpResult.
            rtfMode.m_transceiver.Sweeper.StartSweep(rtfMode.m_sweeps[rtfMode.m_sweepIndex]);
          }
          catch (Exception ex)
          {
            await rtfMode.SweepFailed(ex);
          }
        }
      }
    }
  }

  /// <summary>
  /// Public stop used by Activate, Deactivate, Reset, Configure and StopMeasurement. The path it
  /// takes depends on SweepState at the moment of the call.
  /// </summary>
  public async Task StopSweeping()
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      await rtfMode.RunOnInstrumentThread(new Func<Task>(rtfMode.StopSweeping));
    }
    else
    {
      ILevelledLogger instrumentLogger = rtfMode.m_instrument.InstrumentLogger;
      if (instrumentLogger != null)
        instrumentLogger.LogInfo($"[RTFMode] Stop sweeping. SweepState: {rtfMode.SweepState}");
      // An RL sweep is stopped through the reflectometer, and OnTransceiverRangerRlStopped later
      // clears its state. Only the IM path switches off tones and synths here.
      if (rtfMode.SweepState == RtfSweepState.RL)
      {
        rtfMode.StopRLSweep();
      }
      else
      {
        // The IM path runs in a fixed order: stop the sweeper, tones off, wait 20 ms, synths off,
        // then mark Idle.
        rtfMode.m_transceiver.Sweeper.StopSweep(false);
        await rtfMode.SetTonesOn(false);
        await Task.Delay(20);
        rtfMode.m_transceiver.EnableSynths(false);
        rtfMode.SweepState = RtfSweepState.Idle;
      }
    }
  }

  /// <summary>
  /// Turns a reflectometer result into the RL trace under key 0, with an RL peak and, when
  /// accepted, enhanced, peak and second enhanced traces. The async void handler sends any
  /// exception to SweepFailed. When dispatched, the call returns without waiting for the body.
  /// </summary>
  private async void OnTransceiverRangerRlResult(Reflectometer reflectometer, Reflectometer.ReflectometerResult rlResult)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      rtfMode.RunOnInstrumentThread((Action) (() =>
      {
        rtfMode.OnTransceiverRangerRlResult(reflectometer, rlResult);
      }));
    }
    else
    {
      // Factory use reads the editable state; any other use reads the production state. Every
      // handler makes the same choice.
      BpimState state = rtfMode.m_instrument.Use == Use.Engineering ? rtfMode.m_instrument.State : rtfMode.m_instrument.ProductionState;
      bool enhanced = true;
      try
      {
        // An empty result publishes nothing here. The stop handler still goes on to start the IM
        // sweeps.
        if (rlResult.Results == null || rlResult.Results.Count == 0)
          return;
        // The periodogram result is required. A missing key throws into the catch below and fails
        // the sweep.
        rtfMode.m_rlResults[RtfResultsType.Standard] = rlResult.Results[EstimatorResultsType.Periodogram];
        // Both optional results are cleared first, so estimates from an earlier RL run cannot
        // survive a result that lacks them.
        rtfMode.m_rlResults[RtfResultsType.Enhanced] = null;
        rtfMode.m_rlResults[RtfResultsType.Prony] = null;
        if (rlResult.Results.ContainsKey(EstimatorResultsType.ModifiedCovariance))
        {
          // The enhanced estimate is kept only when its fault magnitude is within 10 dB of the
          // standard one; otherwise the operator is warned and the standard trace is shown.
          // Example: standard -32 dB and modified covariance -45 dB differ by 13 dB, so the
          // enhanced trace is rejected. The RL path rejects exactly 10 dB, because it uses a
          // strict less-than.
          double difference_dB = Math.Abs(rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - rlResult.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag);
          if (difference_dB < 10.0)
            rtfMode.m_rlResults[RtfResultsType.Enhanced] = rlResult.Results[EstimatorResultsType.ModifiedCovariance];
          else
          {
            rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Enhanced trace unavailable", "Return Loss enhanced data is unavailable for this measurement", $"Enhanced result and standard result differ by {difference_dB}dB"));
            rtfMode.m_instrument.InstrumentLogger?.LogWarning($"[RTF Mode - OnRangerRLResult] Magnitude of ModifiedCovarience Error {difference_dB}. Standard - {rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag}, Modified Covariance - {rlResult.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag}");
          }
        }
        // The second enhanced trace is only produced when the GalvorioPimFinder feature is on, and
        // it is subject to the same 10 dB agreement check against the standard result.
        if (rtfMode.m_instrument.CustomFeatures.GalvorioPimFinder && rlResult.Results.ContainsKey(EstimatorResultsType.Prony))
        {
          double difference_dB = Math.Abs(rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - rlResult.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag);
          if (difference_dB < 10.0)
            rtfMode.m_rlResults[RtfResultsType.Prony] = rlResult.Results[EstimatorResultsType.Prony];
          else
          {
            rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Enhanced trace unavailable", "Return Loss enhanced data is unavailable for this measurement", $"Enhanced mode 2 result and standard result differ by {difference_dB}dB"));
            rtfMode.m_instrument.InstrumentLogger?.LogWarning($"[RTF Mode - OnRangerRLResult] Magnitude of Prony Error {difference_dB}. Standard - {rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag}, Prony - {rlResult.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag}");
          }
        }
        MeasurementData data = new MeasurementData(false);
        // The reported fault comes from the accepted enhanced estimate, or else from the standard
        // one. The second enhanced result is never used for the peak.
        IEstimatorResults source = rtfMode.m_rlResults[RtfResultsType.Enhanced];
        if (source == null)
        {
          source = rtfMode.m_rlResults[RtfResultsType.Standard];
          enhanced = false;
        }
        double distanceToFaultM = source.DistanceToFault_m;
        // Faults reported in the last 1% of the configured range are treated as aliasing and moved
        // to distance 0. Example: with RtfMaxDistance_m = 200, anything beyond 200 - 200*0.01 =
        // 198 m is reported at 0 m.
        double aliasLimitM = state.Rtf.RtfMaxDistance_m - state.Rtf.RtfMaxDistance_m * ALIAS_WINDOW;
        if (distanceToFaultM > aliasLimitM)
          distanceToFaultM = 0.0;
        double faultMagnitude = source.MagnitudeOfFault_logMag;
        rtfMode.m_instrument.InstrumentLogger?.LogInfo($"RTF RL Result: distance={distanceToFaultM}, magnitude={faultMagnitude} ({(enhanced ? "Enhanced" : "Standard")})");
        Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData> dictionary = new Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData>();
        foreach (TransmitterID tx in Enum.GetValues(typeof (TransmitterID)))
        {
          // The measured DUT power is used when available, otherwise the set point.
          double dutPower_dBm = rtfMode.m_transceiver.Tx[tx].DutPower_dBm ?? rtfMode.m_transceiver.Tx[tx].DutPowerSetpoint_dBm;
          dictionary.Add(tx, new MeasurementPoint.MeasurementTxData(rtfMode.m_transceiver.Tx[tx].On, rtfMode.m_transceiver.Tx[tx].Frequency_kHz, dutPower_dBm, rtfMode.m_transceiver.Tx[tx].DutPowerSetpoint_dBm, rtfMode.m_transceiver.Tx[tx].Temperature_degC, rtfMode.m_transceiver.Tx[tx].PowerOk));
        }
        List<MeasurementPoint> items = new List<MeasurementPoint>();
        // The main trace always comes from the standard estimate, even when the peak was taken
        // from the enhanced one.
        foreach (KeyValuePair<double, double> point in rtfMode.m_rlResults[RtfResultsType.Standard].Points)
        {
          double x;
          double y;
          point.Deconstruct(out x, out y);
          items.Add(new MeasurementPoint(x, y, dictionary));
        }
        Segment<MeasurementPoint> segment1 = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
        data.Points.Add(0, segment1);
        data.PeakRL = new MeasurementPoint(distanceToFaultM, faultMagnitude, dictionary);
        if (rtfMode.m_rlResults[RtfResultsType.Enhanced] != null)
        {
          items = new List<MeasurementPoint>();
          foreach (KeyValuePair<double, double> point in rtfMode.m_rlResults[RtfResultsType.Enhanced].Points)
          {
            double y;
            double x;
            point.Deconstruct(out x, out y);
            items.Add(new MeasurementPoint(x, y, dictionary));
          }
          Segment<MeasurementPoint> segment2 = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
          data.EnhancedPoints.Add(0, segment2);
          items = new List<MeasurementPoint>();
          // Peak points are listed only for an accepted enhanced estimate, using the RL reference
          // level from the state.
          foreach (KeyValuePair<double, double> peak in rtfMode.m_rlResults[RtfResultsType.Enhanced].GetPeaks(state.Rtf.RtfRlReference_dB))
          {
            double x;
            double y;
            peak.Deconstruct(out x, out y);
            items.Add(new MeasurementPoint(x, y, dictionary));
          }
          Segment<MeasurementPoint> segment3 = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
          data.PeakPoints.Add(0, segment3);
        }
        if (rtfMode.m_instrument.CustomFeatures.GalvorioPimFinder && rtfMode.m_rlResults[RtfResultsType.Prony] != null)
        {
          items = new List<MeasurementPoint>();
          foreach (KeyValuePair<double, double> point in rtfMode.m_rlResults[RtfResultsType.Prony].Points)
          {
            double x;
            double y;
            point.Deconstruct(out x, out y);
            items.Add(new MeasurementPoint(x, y, dictionary));
          }
          Segment<MeasurementPoint> segment = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
          data.PronyPoints.Add(0, segment);
        }
        // The point count is that of the S11 trace, not of the peak or second enhanced points
        // built after it.
        data.Metadata[0] = new MeasurementMetadata(MeasurementType.RL, (Product) null, data.Points[0].Items.Count, enhanced, new Gardezo.Platform.Range(0.0, state.Rtf.RtfMaxDistance_m));
        // Left unfinished by default, so listeners keep waiting for the IM results.
        data.Finished = false;
        // With no IM sweeps configured, the RL result is the whole measurement. Otherwise
        // OnTransceiverRangerRlStopped goes on to start the IM sweeps and they finish it.
        if (rtfMode.m_sweeps.Count == 0)
          data.Finished = true;
        rtfMode.OnMeasurement(new MeasurementEventArgs(rtfMode.ModeID, data, rtfMode.m_transceiver.Sweeper.SweepNumber));
      }
      catch (Exception ex)
      {
        await rtfMode.SweepFailed(ex);
      }
    }
  }

  /// <summary>
  /// Copies the reflectometer's percent-complete into SweepProgress and also writes it to the
  /// console.
  /// </summary>
  private void OnTransceiverRangerRlProgress(Reflectometer reflectometer, Reflectometer.ReflectometerProgress progress)
  {
    if (InvokeRequired)
    {
      RunOnInstrumentThread((Action) (() =>
      {
        OnTransceiverRangerRlProgress(reflectometer, progress);
      }));
    }
    else
    {
      Console.WriteLine($"[RTFMode] OnRangerRLProgress {progress.PercentComplete}");
      SweepProgress = progress.PercentComplete;
    }
  }

  /// <summary>
  /// Runs when the reflectometer sweep ends. It is the link that turns a finished RL sweep into the
  /// IM sweeps.
  /// </summary>
  private async void OnTransceiverRangerRlStopped(object sender, StoppedEventArgs e)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      rtfMode.RunOnInstrumentThread((Action) (() => rtfMode.OnTransceiverRangerRlStopped(sender, e)));
    }
    else
    {
      rtfMode.m_instrument.InstrumentLogger?.LogInfo($"[RTFMode] OnRangerRLStopped. Cancelled = {e.Canceled}");
      // The state is cleared before the log copy is awaited, so StopSweeping seen meanwhile takes
      // the IM path rather than trying to stop the RL sweep again.
      rtfMode.SweepState = RtfSweepState.Idle;
      await rtfMode.CopyReflectometerLog();
      if (e.Canceled)
        return;
      // A normal end of the RL sweep chains directly into the IM sweeps; a cancelled one stops
      // here, without starting them and without reporting a failure.
      if (e.Exception != null)
        await rtfMode.SweepFailed(e.Exception);
      else
        await rtfMode.StartSweeping();
    }
  }

  /// <summary>
  /// Handles progress for the running sweep. Events that are not PimSweepEventArgs are ignored, a
  /// sweep exception fails the run first, and then any Tx or Rx alarm fails it.
  /// </summary>
  private async void OnTransceiverSweeperResult(object sender, SweepEventArgs e)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      rtfMode.RunOnInstrumentThread((Action) (() => rtfMode.OnTransceiverSweeperResult(sender, e)));
    }
    else
    {
      PimSweepEventArgs eventArgs = e as PimSweepEventArgs;
      if (eventArgs == null)
        return;
      if (((SweepEventArgs) eventArgs).Exception != null)
      {
        await rtfMode.SweepFailed(((SweepEventArgs) eventArgs).Exception);
      }
      else
      {
        // The alarm check runs on every progress event, so an alarm raised mid-sweep ends the run
        // at the next update.
        if (rtfMode.m_instrument.HasTxErrors(TransmitterID.Tx1) || rtfMode.m_instrument.HasTxErrors(TransmitterID.Tx2) || rtfMode.m_instrument.HasRxErrors)
        {
          await rtfMode.SweepFailed(new Exception(Strings.T("AlarmsEncountered")));
        }
        else
        {
          Console.WriteLine($"[RTF OnSweepResult] Sweep Number - {((SweepEventArgs) eventArgs).SweepNumber}, Progress - {((SweepEventArgs) eventArgs).Progress}, Finished - {((SweepEventArgs) eventArgs).Finished}");
          rtfMode.SweepProgress = ((SweepEventArgs) eventArgs).Progress;
        }
      }
    }
  }

  /// <summary>
  /// Handles the end of one DTP sweep. It switches the RF off, drops stale results, publishes the
  /// trace for m_sweepIndex, then either finishes the run or starts the next sweep. Exceptions
  /// anywhere in this processing go to SweepFailed.
  /// </summary>
  private async void OnTransceiverSweeperDtpResult(object sender, DtpSweepEventArgs e)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      rtfMode.RunOnInstrumentThread((Action) (() => rtfMode.OnTransceiverSweeperDtpResult(sender, e)));
    }
    else
    {
      // The log is copied before the null check and stale-sweep filter, so every DTP result event
      // produces a log copy when logging is enabled.
      await rtfMode.CopySweeperLog(false);
      DtpSweepEventArgs e1 = e;
      if (e1 == null)
        return;
      if (e1.Exception != null)
      {
        await rtfMode.SweepFailed(e1.Exception);
      }
      else
      {
        BpimState state = rtfMode.m_instrument.Use == Use.Engineering ? rtfMode.m_instrument.State : rtfMode.m_instrument.ProductionState;
        ILevelledLogger instrumentLogger = rtfMode.m_instrument.InstrumentLogger;
        if (instrumentLogger != null)
          instrumentLogger.LogInfo($"[OnDTPResult] Sweep finished - {e1.SweepNumber}");
        try
        {
          MeasurementData data = new MeasurementData(false);
          try
          {
            // A ConnectionException while switching off is ignored, so a lost link does not stop
            // the result from being processed.
            await rtfMode.SetTonesOn(false);
            await Task.Delay(20);
            rtfMode.m_transceiver.EnableSynths(false);
          }
          catch (ConnectionException)
          {
          }
          // Must stay after the tones and synths are switched off so that a dropped stale result
          // never leaves the transmitters running.
          if (e1.SweepNumber != rtfMode.m_transceiver.Sweeper.SweepNumber - 1)
            return;
          // The product comes from the current index. This is only correct because the index
          // advances only after a result has been handled.
          Product product = rtfMode.m_sweeps[rtfMode.m_sweepIndex].Measurement.Product;
          bool enhanced = true;
          // Periodogram results are required. A missing key throws into the outer catch.
          rtfMode.m_pimResults[RtfResultsType.Standard] = e1.Results[EstimatorResultsType.Periodogram];
          rtfMode.m_pimResults[RtfResultsType.Enhanced] = null;
          rtfMode.m_pimResults[RtfResultsType.Prony] = null;
          if (e1.Results.ContainsKey(EstimatorResultsType.ModifiedCovariance))
          {
            // The DTP path accepts a difference of exactly 10 dB (<=), unlike the RL path, which
            // uses a strict less-than.
            double difference_dB = Math.Abs(e1.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - e1.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag);
            if (difference_dB <= 10.0)
              rtfMode.m_pimResults[RtfResultsType.Enhanced] = e1.Results[EstimatorResultsType.ModifiedCovariance];
            else
            {
              rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Enhanced trace unavailable", product.Name + " enhanced data is unavailable for this measurement", $"Enhanced result and standard result differ by {difference_dB}dB"));
              rtfMode.m_instrument.InstrumentLogger?.LogWarning($"[RTF Mode - OnDTPResult] Magnitude of ModifiedCovarience Error {difference_dB}. Standard - {e1.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag}, Modified Covariance - {e1.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag}");
            }
          }
          if (rtfMode.m_instrument.CustomFeatures.GalvorioPimFinder && e1.Results.ContainsKey(EstimatorResultsType.Prony))
          {
            double difference_dB = Math.Abs(e1.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - e1.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag);
            if (difference_dB <= 10.0)
              rtfMode.m_pimResults[RtfResultsType.Prony] = e1.Results[EstimatorResultsType.Prony];
            else
            {
              rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Enhanced trace unavailable", product.Name + " enhanced data is unavailable for this measurement", $"Enhanced mode 2 result and standard result differ by {difference_dB}dB"));
              rtfMode.m_instrument.InstrumentLogger?.LogWarning($"[RTF Mode - OnDTPResult] Magnitude of Prony Error {difference_dB}. Standard - {e1.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag}, Prony - {e1.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag}");
            }
          }
          IEstimatorResults estimatorResults = rtfMode.m_pimResults[RtfResultsType.Enhanced];
          if (estimatorResults == null)
          {
            estimatorResults = rtfMode.m_pimResults[RtfResultsType.Standard];
            enhanced = false;
          }
          double distanceToFaultM = estimatorResults.DistanceToFault_m;
          // Same alias window as the RL path: with RtfMaxDistance_m = 500, a fault beyond 495 m is
          // shown at 0 m.
          double aliasLimitM = state.Rtf.RtfMaxDistance_m - state.Rtf.RtfMaxDistance_m * ALIAS_WINDOW;
          if (distanceToFaultM > aliasLimitM)
            distanceToFaultM = 0.0;
          double faultMagnitude = estimatorResults.MagnitudeOfFault_logMag;
          rtfMode.m_instrument.InstrumentLogger?.LogInfo($"RTF DTP Result: distance={distanceToFaultM}, magnitude={faultMagnitude} ({(enhanced ? "Enhanced" : "Standard")})");
          Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData> dictionary = new Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData>();
          foreach (TransmitterID tx in Enum.GetValues(typeof (TransmitterID)))
          {
            double dutPower_dBm = rtfMode.m_transceiver.Tx[tx].DutPower_dBm ?? rtfMode.m_transceiver.Tx[tx].DutPowerSetpoint_dBm;
            dictionary.Add(tx, new MeasurementPoint.MeasurementTxData(rtfMode.m_transceiver.Tx[tx].On, rtfMode.m_transceiver.Tx[tx].Frequency_kHz, dutPower_dBm, rtfMode.m_transceiver.Tx[tx].DutPowerSetpoint_dBm, rtfMode.m_transceiver.Tx[tx].Temperature_degC, rtfMode.m_transceiver.Tx[tx].PowerOk));
          }
          List<MeasurementPoint> items = new List<MeasurementPoint>();
          // The peak uses the chosen estimator's fault distance, after alias correction, while the
          // trace below always comes from the standard estimate.
          MeasurementPoint peak = new MeasurementPoint(distanceToFaultM, faultMagnitude, dictionary);
          foreach (KeyValuePair<double, double> point in rtfMode.m_pimResults[RtfResultsType.Standard].Points)
          {
            double x;
            double y;
            point.Deconstruct(out x, out y);
            items.Add(new MeasurementPoint(x, y, dictionary));
          }
          Segment<MeasurementPoint> segment1 = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
          // Key 0 holds the RL trace, so IM sweep i is stored under key i + 1, matching the
          // metadata built in Configure.
          data.Points.Add(rtfMode.m_sweepIndex + 1, segment1);
          // Peaks are keyed by product, so two sweeps of the same product would leave only the
          // later peak.
          data.Peak[product] = peak;
          if (rtfMode.m_pimResults[RtfResultsType.Enhanced] != null)
          {
            items = new List<MeasurementPoint>();
            foreach (KeyValuePair<double, double> point in rtfMode.m_pimResults[RtfResultsType.Enhanced].Points)
            {
              double x;
              double y;
              point.Deconstruct(out x, out y);
              items.Add(new MeasurementPoint(x, y, dictionary));
            }
            Segment<MeasurementPoint> segment2 = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
            data.EnhancedPoints.Add(rtfMode.m_sweepIndex + 1, segment2);
            items = new List<MeasurementPoint>();
            foreach (KeyValuePair<double, double> peak1 in rtfMode.m_pimResults[RtfResultsType.Enhanced].GetPeaks(state.Rtf.RtfPimReference_dBm))
            {
              double y;
              double x;
              peak1.Deconstruct(out x, out y);
              items.Add(new MeasurementPoint(x, y, dictionary));
            }
            Segment<MeasurementPoint> segment3 = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
            data.PeakPoints.Add(rtfMode.m_sweepIndex + 1, segment3);
          }
          if (rtfMode.m_instrument.CustomFeatures.GalvorioPimFinder && rtfMode.m_pimResults[RtfResultsType.Prony] != null)
          {
            items = new List<MeasurementPoint>();
            foreach (KeyValuePair<double, double> point in rtfMode.m_pimResults[RtfResultsType.Prony].Points)
            {
              double x;
              double y;
              point.Deconstruct(out x, out y);
              items.Add(new MeasurementPoint(x, y, dictionary));
            }
            Segment<MeasurementPoint> segment = new Segment<MeasurementPoint>(items, 0, items.Count - 1, 0);
            data.PronyPoints.Add(rtfMode.m_sweepIndex + 1, segment);
          }
          // Raw sweep points are passed on only in the PimLocator state and only when the event
          // carries them.
          if (state.PimLocator && e1.RtfSweepPoints != null)
          {
            Segment<RtfSweepPoint> segment = new Segment<RtfSweepPoint>(e1.RtfSweepPoints, 0, e1.RtfSweepPoints.Count - 1, 0);
            data.RtfSweepPoints.Add(rtfMode.m_sweepIndex + 1, segment);
          }
          // The point count is that of the IM trace, not of the peak or second enhanced points
          // built after it.
          data.Metadata[rtfMode.m_sweepIndex + 1] = new MeasurementMetadata(MeasurementType.PIM, product, data.Points[rtfMode.m_sweepIndex + 1].Items.Count, enhanced, new Gardezo.Platform.Range(0.0, state.Rtf.RtfMaxDistance_m), new TransmitterID?(rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID), new double?(rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxStep_kHz));
          // After the last sweep the run is marked finished and Idle, and the synths stay off.
          if (rtfMode.m_sweepIndex == rtfMode.m_sweeps.Count - 1)
          {
            data.Finished = true;
            rtfMode.SweepState = RtfSweepState.Idle;
          }
          else
          {
            // The index advances before the next sweep starts, so Points, Metadata and the
            // following result are all keyed to the new sweep. Key 0 is reserved for the
            // return-loss trace, so IM sweep i is stored under key i + 1.
            ++rtfMode.m_sweepIndex;
            try
            {
              // Synths were switched off at the top of this handler, so they are re-enabled and
              // given 20 ms before the next tones are set.
              rtfMode.m_transceiver.EnableSynths(true);
              await Task.Delay(20);
              string rangerModel = rtfMode.m_transceiver.RangerModel;
              rtfMode.m_sweeps[rtfMode.m_sweepIndex].Calibration = rtfMode.m_transceiver.Sweeper.DtpCalibration.GetSweepCalibration(rtfMode.m_sweeps[rtfMode.m_sweepIndex], rtfMode.m_transceiver.Configuration.RTF[rangerModel].DTPCalDuration_hrs);
              // Same starting tone placement as StartSweeping: Tx1 is parked at the start of its
              // range, Tx2 at the end, and the fixed transmitter at TxFixed_kHz.
              rtfMode.m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID == TransmitterID.Tx1 ? rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxRange_kHz.Start : rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxFixed_kHz;
              rtfMode.m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID == TransmitterID.Tx2 ? rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxRange_kHz.End : rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxFixed_kHz;
              await rtfMode.SetTonesOn(true);
              rtfMode.m_transceiver.Sweeper.StartSweep(rtfMode.m_sweeps[rtfMode.m_sweepIndex]);
            }
            catch (Exception ex)
            {
              await rtfMode.SweepFailed(ex);
            }
          }
          // The result is published after the next sweep has been started. If starting it failed,
          // SweepFailed has already published its finished event before this one.
          rtfMode.OnMeasurement(new MeasurementEventArgs(rtfMode.ModeID, data, rtfMode.m_transceiver.Sweeper.SweepNumber));
        }
        catch (Exception ex)
        {
          await rtfMode.SweepFailed(ex);
        }
      }
    }
  }

  /// <summary>
  /// Common failure path. It attempts a tone and synth switch-off, publishes a finished measurement
  /// carrying the exception, notifies the user and returns to Idle.
  /// </summary>
  private async Task SweepFailed(Exception ex)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      await rtfMode.RunOnInstrumentThread((Func<Task>) (() => rtfMode.SweepFailed(ex)));
    }
    else
    {
      rtfMode.m_instrument.InstrumentLogger?.LogError("[RTFMode] Sweep Failed.", ex);
      try
      {
        // Errors while switching off are logged under a separate message, so the failure events
        // below are still raised.
        await rtfMode.SetTonesOn(false);
        await Task.Delay(20);
        rtfMode.m_transceiver.EnableSynths(false);
      }
      catch (Exception tonesOffException)
      {
        rtfMode.m_instrument.InstrumentLogger?.LogError("Sweep failed.", tonesOffException);
      }
      // Marked finished, so listeners end the measurement; the exception is attached to the event
      // as well as shown in a notification.
      MeasurementData data = new MeasurementData(false)
      {
        Finished = true
      };
      rtfMode.OnMeasurement(new MeasurementEventArgs(rtfMode.ModeID, data, rtfMode.m_transceiver.Sweeper.SweepNumber, null, ex));
      // An open interlock is reported as an extra info notice, because it is a likely cause of the
      // failure.
      if (rtfMode.m_instrument.InterlockDoorOpen)
        rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message"), ""));
      // The error notification uses the exception message, and the inner exception's message when
      // there is one, else an empty string.
      rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "RTF Sweep Failed", ex.Message, ex.InnerException?.Message ?? ""));
      rtfMode.SweepState = RtfSweepState.Idle;
    }
  }

  /// <summary>
  /// Starts a calibration pass over all of m_sweeps. It returns true once the first calibration
  /// sweep has started, not when the pass completes. Each guard returns false with a warning
  /// notification, and the rest of the pass is chained by OnTransceiverSweeperDtpCalibrationResult.
  /// </summary>
  public override async Task<bool> StartDtpCalibration()
  {
    RtfMode mode = this;
    if (!mode.ConfigurationStatus.Configured)
    {
      mode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "DTP Calibration Error", "Unable to perform DTP Calibration", "RTF Mode needs to be configured correctly before DTP calibration can be performed"));
      return false;
    }
    if (mode.m_transceiver.Sweeper.Running)
    {
      mode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "DTP Calibration Error", "Unable to perform DTP Calibration", "DTP calibration cannot be performed while a sweep is in progress"));
      return false;
    }
    if (mode.m_sweeps.Count < 1)
    {
      mode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, "DTP Calibration Error", "Unable to perform DTP Calibration", "No valid IM products selected for calibration"));
      return false;
    }
    try
    {
      mode.m_transceiver.EnableSynths(true);
      await Task.Delay(20);
      // Sweep numbers in the log are 1-based, while m_sweepIndex is 0-based.
      mode.m_instrument.InstrumentLogger?.LogInfo($"Starting DTP Calibration - Sweep 1 of {mode.m_sweeps.Count}");
      mode.m_sweepIndex = 0;
      mode.SweepState = RtfSweepState.Calibration;
      mode.SweepProgress = 0.0;
      // Calibration uses the same starting tone placement as a measurement sweep, so that the
      // stored calibration matches later sweeps.
      mode.m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = mode.m_sweeps[mode.m_sweepIndex].TxSweepID == TransmitterID.Tx1 ? mode.m_sweeps[mode.m_sweepIndex].TxRange_kHz.Start : mode.m_sweeps[mode.m_sweepIndex].TxFixed_kHz;
      mode.m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = mode.m_sweeps[mode.m_sweepIndex].TxSweepID == TransmitterID.Tx2 ? mode.m_sweeps[mode.m_sweepIndex].TxRange_kHz.End : mode.m_sweeps[mode.m_sweepIndex].TxFixed_kHz;
      await mode.SetTonesOn(true);
      mode.m_transceiver.Sweeper.StartDtpCalibration(mode.m_sweeps[mode.m_sweepIndex]);
      return true;
    }
    catch (Exception ex)
    {
      // A start failure goes through SweepFailed, which also publishes a finished measurement and
      // an error notification.
      await mode.SweepFailed(ex);
      return false;
    }
  }

  /// <summary>
  /// Each calibration result either fails the pass or starts the next sweep's calibration, and the
  /// last success marks the mode calibrated. The log copy runs before m_sweepIndex changes, so it
  /// is named after the sweep that just finished.
  /// </summary>
  private async void OnTransceiverSweeperDtpCalibrationResult(object sender, DtpCalibrationEventArgs e)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      rtfMode.RunOnInstrumentThread((Action) (() => rtfMode.OnTransceiverSweeperDtpCalibrationResult(sender, e)));
    }
    else
    {
      await rtfMode.CopySweeperLog(true);
      if (e.Exception != null)
      {
        rtfMode.m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "DTP Calibration Failed", e.Exception.Message, e.Exception.InnerException?.Message ?? ""));
        rtfMode.m_instrument.InstrumentLogger?.LogError("DTP Calibration Failed.", e.Exception);
        try
        {
          await rtfMode.SetTonesOn(false);
          await Task.Delay(20);
          rtfMode.m_transceiver.EnableSynths(false);
        }
        catch (Exception ex)
        {
          ILevelledLogger levelledLogger = rtfMode.m_instrument.InstrumentLogger;
          levelledLogger?.LogError("DTP Calibration Failed.", ex);
        }
        // After a failure the pass restarts from the first sweep on the next StartDtpCalibration.
        rtfMode.m_sweepIndex = 0;
        rtfMode.SweepState = RtfSweepState.Idle;
      }
      else
      {
        // Each successful calibration result moves on to the next sweep. The mode is marked
        // calibrated only after the last one; a failure resets the index without changing
        // RtfCalibrated.
        ++rtfMode.m_sweepIndex;
        if (rtfMode.m_sweepIndex < rtfMode.m_sweeps.Count)
        {
          rtfMode.m_instrument.InstrumentLogger?.LogInfo($"Starting DTP Calibration - Sweep {rtfMode.m_sweepIndex + 1} of {rtfMode.m_sweeps.Count}");
          try
          {
            // Tones are re-programmed for each calibration sweep with the same starting placement
            // as StartDtpCalibration.
            rtfMode.m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID == TransmitterID.Tx1 ? rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxRange_kHz.Start : rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxFixed_kHz;
            rtfMode.m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxSweepID == TransmitterID.Tx2 ? rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxRange_kHz.End : rtfMode.m_sweeps[rtfMode.m_sweepIndex].TxFixed_kHz;
            // Tones and synths stay on between calibration sweeps, and only the frequencies are
            // changed.
            rtfMode.m_transceiver.Sweeper.StartDtpCalibration(rtfMode.m_sweeps[rtfMode.m_sweepIndex]);
          }
          catch (Exception ex)
          {
            await rtfMode.SweepFailed(ex);
          }
        }
        else
        {
          try
          {
            // After the last sweep the RF is switched off. A switch-off error is logged, and the
            // mode is still marked calibrated.
            await rtfMode.SetTonesOn(false);
            await Task.Delay(20);
            rtfMode.m_transceiver.EnableSynths(false);
          }
          catch (Exception ex)
          {
            ILevelledLogger levelledLogger = rtfMode.m_instrument.InstrumentLogger;
            levelledLogger?.LogError("DTP Calibration Failed.", ex);
          }
          rtfMode.m_sweepIndex = 0;
          rtfMode.RtfCalibrated = true;
          rtfMode.SweepState = RtfSweepState.Idle;
        }
      }
    }
  }

  /// <summary>
  /// Never asks for less than the default state's maximum distance, then adds 20 m. Example: a
  /// default of 100 m with range_m = 60 gives 120; range_m = 300 gives 320.
  /// </summary>
  private double CalculateMaxDistance_m(double range_m)
  {
    // The floor is always read from m_instrument.State, whether or not the mode is in Engineering
    // use.
    if (range_m < m_instrument.State.DefaultRtf.RtfMaxDistance_m)
      range_m = m_instrument.State.DefaultRtf.RtfMaxDistance_m;
    return range_m + 20.0;
  }

  /// <summary>
  /// Copies the sweeper log to a file in the same folder, named with the current sweep's product
  /// and a timestamp, when RTF sweep logging is on. All errors, including a failed index lookup,
  /// are only logged.
  /// </summary>
  private async Task CopySweeperLog(bool calibrationSweep)
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      await rtfMode.RunOnInstrumentThread((Func<Task>) (() => rtfMode.CopySweeperLog(calibrationSweep)));
    }
    else
    {
      if (!rtfMode.m_instrument.RtfSweepLoggingEnabled)
        return;
      try
      {
        // 100 ms is allowed for the sweeper to finish writing its log before it is copied.
        await Task.Delay(100);
        string name = rtfMode.m_sweeps[rtfMode.m_sweepIndex].Measurement.Product.Name;
        string directoryName = Path.GetDirectoryName(rtfMode.m_transceiver.Sweeper.LogFileName);
        string withoutExtension = Path.GetFileNameWithoutExtension(rtfMode.m_transceiver.Sweeper.LogFileName);
        string destFileName = calibrationSweep ? $"{withoutExtension}_Calibration_{name}_{DateTimeFilename.Now}.txt" : $"{withoutExtension}_{name}_{DateTimeFilename.Now}.txt";
        // File.Copy without the overwrite flag throws if the target exists. That error lands in
        // the catch below and is logged.
        File.Copy(rtfMode.m_transceiver.Sweeper.LogFileName, Path.Combine(directoryName, destFileName));
        rtfMode.m_instrument.InstrumentLogger?.LogInfo("Copying DTP log file from " + rtfMode.m_transceiver.Sweeper.LogFileName + " to " + Path.Combine(directoryName, destFileName));
      }
      catch (Exception ex)
      {
        rtfMode.m_instrument.InstrumentLogger?.LogError("Failed to copy DTP log file.", ex);
      }
    }
  }

  /// <summary>
  /// Copies the reflectometer log beside the original with a timestamp suffix, when RTF sweep
  /// logging is on. Unlike the sweeper log copy, there is no delay before copying, and failures are
  /// only logged.
  /// </summary>
  private async Task CopyReflectometerLog()
  {
    RtfMode rtfMode = this;
    if (rtfMode.InvokeRequired)
    {
      await rtfMode.RunOnInstrumentThread((Func<Task>) (() => rtfMode.CopyReflectometerLog()));
    }
    else
    {
      if (!rtfMode.m_instrument.RtfSweepLoggingEnabled)
        return;
      try
      {
        string directoryName = Path.GetDirectoryName(rtfMode.m_transceiver.ReturnLossLogFileName);
        string destFileName = Path.GetFileNameWithoutExtension(rtfMode.m_transceiver.ReturnLossLogFileName) + "_" + DateTimeFilename.Now + ".txt";
        File.Copy(rtfMode.m_transceiver.ReturnLossLogFileName, Path.Combine(directoryName, destFileName));
        rtfMode.m_instrument.InstrumentLogger?.LogInfo("Copying RL log file from " + rtfMode.m_transceiver.ReturnLossLogFileName + " to " + Path.Combine(directoryName, destFileName));
      }
      catch (Exception ex)
      {
        rtfMode.m_instrument.InstrumentLogger?.LogError("Failed to copy RL log file.", ex);
      }
    }
  }
}
