/*
 * Keeps the state of one API client session, identified by a token, and turns measurement events
 * from a bound instrument into queued samples for consumers. Setting Instrument moves the
 * measurement and calibration event handlers from the old instrument to the new one, so only the
 * current instrument feeds the session. OnMeasurement runs under a lock. It filters out stale or
 * unexpected events, updates the shared Measurements object, and then adds Time or PIM results to
 * Samples and other modes to RtfSamples and DtpSweepSamples. It completes those queues when the
 * finished event arrives, so their consumers stop waiting. A one-shot timer raises TimedOut unless
 * ResetTimer is called again within Timeout_ms.
 */
using System.Collections.Concurrent;
using Gardezo.BpimCommon;
using MeasurementType = Gardezo.BpimCommon.MeasurementType;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimBackEnd;

/// <summary>
/// Callers must assign Measurements and the sample queues before a sweep starts, because
/// OnMeasurement drops events or returns early when they are null.
/// </summary>
public class ApiSession
{
    /// <summary>
    /// Used for debug and error traces of the event handler. Every call goes through a
    /// null-conditional, so a null logger only silences output.
    /// </summary>
    private readonly ILevelledLogger m_logger;
    /// <summary>
    /// One-shot timer: the period of -1 means it fires once per start and never repeats on its own.
    /// </summary>
    private readonly Timer m_timer;

    /// <summary>
    /// Signalled by OnDtpCalibrationResult after DtpCalibrationError is written. Being auto-reset,
    /// each Set releases a single waiter and then closes again.
    /// </summary>
    public AutoResetEvent DtpCalibrationResult = new(false);
    /// <summary>
    /// Serialises OnMeasurement, so overlapping events cannot interleave SampleCount increments or
    /// queue insertions.
    /// </summary>
    private readonly object m_lock = new();

    private Instrument m_instrument;
    private InstrumentGroup  m_instrumentGroup;

    public ApiSession (string token, ILevelledLogger logger)
    {
        Token = token;
        m_logger = logger;

        // Defaults for a new session. The initial timer countdown below uses this 60 000 ms value,
        // so a later change to Timeout_ms only takes effect at the next ResetTimer.
        SingleIM = true;
        ImOrder = 3;
        FullSweep = false;
        Timeout_ms = 60_000;

        // The callback runs on a thread-pool thread, so TimedOut handlers must not assume the
        // thread that created the session.
        m_timer = new (_ =>
        {
            TimedOut?.Invoke (this, EventArgs.Empty);
        }, 
            null,
            Timeout_ms,
            -1);
    }

    public event EventHandler TimedOut;

    /// <summary>
    /// Restarts the single countdown from the current Timeout_ms. For example, a call 50 s into a
    /// 60 s timeout pushes expiry to 60 s after this call, not 10 s after it.
    /// </summary>
    public void ResetTimer ()
    {
        m_timer.Change (Timeout_ms, -1);
    }

    /// <summary>
    /// Assigning the same instance again first removes and then re-adds both handlers, so the
    /// handlers are never attached twice.
    /// </summary>
    public Instrument Instrument
    {
        get => m_instrument;
        set
        {
            if (m_instrument != null)
            {
                m_instrument.InstrumentLogger?.LogInfo ($"API Connection to instrument terminated: {Token}");
                m_instrument.Measurement -= OnMeasurement;
                // The old instrument is detached before the field changes, so a late event from it
                // no longer reaches this session.
                m_instrument.Bpim.Transceiver.Sweeper.DtpCalibrationResult -= OnDtpCalibrationResult;
            }

            m_instrument = value;

            if (m_instrument != null)
            {
                // First() throws when the configuration has no Tx or Rx bands. The bands default
                // to the first key of each dictionary, which depends on the dictionary's
                // enumeration order.
                TxBand = m_instrument.Bpim.FrontEnd.Configuration.TxBands.Keys.First ();
                RxBand = m_instrument.Bpim.FrontEnd.Configuration.RxBands.Keys.First ();

                m_instrument.Measurement += OnMeasurement;
                m_instrument.Bpim.Transceiver.Sweeper.DtpCalibrationResult += OnDtpCalibrationResult;
                m_instrument.InstrumentLogger?.LogInfo($"API Connection to instrument established: {Token}");
            }
        }
    }

    /// <summary>
    /// Unlike Instrument, this setter subscribes to no events. It only logs the connect and
    /// disconnect on each member instrument's logger.
    /// </summary>
    public InstrumentGroup InstrumentGroup
    {
        get => m_instrumentGroup;
        set
        {
            if (m_instrumentGroup != null)
            {
                // The member list is copied with ToList before iterating, so a change to the
                // group's dictionary during the loop does not break the enumeration.
                m_instrumentGroup.Instruments.Values.ToList().ForEach (i =>
                {
                    i.InstrumentLogger?.LogInfo ($"API Connection to instrument group terminated: {Token}");
                });
            }
            
            m_instrumentGroup = value;

            if (m_instrumentGroup != null)
            {
                m_instrumentGroup.Instruments.Values.ToList ().ForEach (i =>
                {
                    i.InstrumentLogger?.LogInfo ($"API Connection to instrument group established: {Token}");
                });
            }
        }
    }

    /// <summary>
    /// The error text is written before the event is signalled, so a thread woken by
    /// DtpCalibrationResult reads the result of this calibration. An empty string means success.
    /// </summary>
    private void OnDtpCalibrationResult (object sender, DtpCalibrationEventArgs e)
    {
        // The inner message is optional. Without an inner exception the text ends with ". " after
        // the outer message.
        DtpCalibrationError = e.Exception != null ? $"Calibration failed. {e.Exception.Message}. {e.Exception.InnerException?.Message}" : "";
        DtpCalibrationResult.Set ();
    }

    /// <summary>
    /// Holds the last calibration result text. It stays empty after a successful calibration and is
    /// never cleared between runs here.
    /// </summary>
    public string  DtpCalibrationError { get; set; }

    public string Token { get; private set; }

    public double F1_kHz { get; set; }
    public double F2_kHz { get; set; }

    public bool SingleIM { get; set; }

    public int ImOrder { get; set; }

    public string TxBand { get; private set; }

    public string RxBand { get; private set; }

    public int Timeout_ms { get; set; }

    /// <summary>
    /// Accumulates all points and the per-product Peak values. OnMeasurement calls Update on it
    /// before reading Peak, so peaks include the current event.
    /// </summary>
    public MeasurementData Measurements { get; set; }

    public BlockingCollection<ApiServer.Sample> Samples { get; set; }
    public BlockingCollection<ApiServer.RtfSample> RtfSamples { get; set; }
    public BlockingCollection<ApiServer.DTPSweepSample> DtpSweepSamples { get; set; }

    public ApiServer.Sample Sample { get; set; }
    /// <summary>
    /// Running index stamped on each queued sample and post-incremented after each Add. Callers
    /// reset it between runs.
    /// </summary>
    public int SampleCount { get; set; }
    /// <summary>
    /// Passed as the expected total with each sample. For RTF events the handler overwrites it with
    /// the count of standard points for each product.
    /// </summary>
    public int SampleTotal { get; set; }
    public int DtpSweepSampleCount { get; set; }
    public bool FullSweep { get; set; }
    /// <summary>
    /// Keeps the last exception reported by an event or raised inside the handler. It is set but
    /// never cleared here.
    /// </summary>
    public Exception MeasurementException { get; set; }
    /// <summary>
    /// Processes one measurement event. The lock guarantees that events apply one at a time in the
    /// order they obtain it.
    /// </summary>
    private void OnMeasurement (object sender, MeasurementEventArgs e)
    {
        lock (m_lock)
        {
            try
            {
                m_logger?.LogDebug ($"[APISession.OnMeasurement] Instrument ({m_instrument?.Id}), Mode - {e.ModeID}, Sweep Number - {e.SweepNumber}, Finsihed - {e.Data.Finished}");

                // Without a Measurements object there is nowhere to record data, so the event is
                // discarded with a warning.
                if (Measurements == null)
                {
                    m_instrument?.InstrumentLogger?.LogWarning($"[APISession.OnMeasurement] Sweep {e.SweepNumber}, Expected sweep {m_instrument.Bpim.Transceiver.Sweeper.SweepNumber}. Measurements == null");
                    return;
                }

                // Events from an older sweep than the sweeper's current number are discarded. This
                // keeps a late event from a previous run out of the current queues.
                if (e.SweepNumber < m_instrument.Bpim.Transceiver.Sweeper.SweepNumber)
                {
                    m_instrument?.InstrumentLogger?.LogWarning($"[APISession.OnMeasurement] Sweep {e.SweepNumber}, Expected sweep {m_instrument.Bpim.Transceiver.Sweeper.SweepNumber}");
                    return;
                }

                // A reported exception does not stop processing. The data is still recorded, and
                // the finished flag still completes the queues.
                if (e.Exception != null)
                {
                    MeasurementException = e.Exception;
                }

                Measurements.Update (e.Data); 

                // Time mode produces at most one sample per event, taken from the first point of
                // the first data series.
                if (e.ModeID == ModeId.Time)
                {
                    // An event with no points adds nothing but still reaches the finished check
                    // below.
                    if (e.Data.Points.Count > 0)
                    {
                        if (Samples == null)
                        {
                            m_logger?.LogDebug ($"[APISession] Instrument ({m_instrument?.Id}), TimeMode - Cannot add sample {SampleCount}. Samples is null.");
                            return;
                        }

                        // Adding to a completed BlockingCollection throws, so the handler returns
                        // instead. That return also skips the completion step at the end.
                        if (Samples.IsAddingCompleted)
                        {
                            m_logger?.LogDebug ($"[APISession] Instrument ({m_instrument?.Id}), TimeMode - Cannot add sample {SampleCount}. Samples is marked as AddingCompleted.");
                            return;
                        }

                        var p = e.Data.Points.Values.First ().Items[0];

                        var txData = new Dictionary<TransmitterID, ApiServer.Sample.TxData> ();

                        // One TxData entry is built for every TransmitterID value. The two flags
                        // mark a measured power that is more than 0.35 dB or more than 2 dB from
                        // its set point, and only while the transmitter is on. For example, a set
                        // point of 43 dBm with 42.5 dBm measured differs by 0.5, so only the first
                        // flag is true.
                        foreach (TransmitterID tx in Enum.GetValues (typeof (TransmitterID)))
                        {
                            txData[tx] = new (
                                p.Tx[tx].Frequency_kHz, 
                                p.Tx[tx].Power_dBm, 
                                PimUnitConverter.DBmToWatts (p.Tx[tx].Power_dBm), 
                                false, 
                                p.Tx[tx].On && Math.Abs(p.Tx[tx].PowerSetPoint_dBm - p.Tx[tx].Power_dBm) > 0.35,
                                p.Tx[tx].On && Math.Abs(p.Tx[tx].PowerSetPoint_dBm - p.Tx[tx].Power_dBm) > 2,
                                p.Tx[tx].On,
                                p.Tx[tx].Temperature_degC);
                        }

                        m_logger?.LogDebug ($"[APISession] Instrument ({m_instrument?.Id}), TimeMode - Adding Sample {SampleCount} to Samples. Total Count - {SampleTotal}");
                    
                        // Step is 0 and direction is empty because no frequency is being swept.
                        // The Rx array has one entry for each metadata product present in this
                        // event, with frequency derived from the two carrier frequencies.
                        Samples.Add (new ApiServer.Sample (
                            SampleCount++,
                            SampleTotal,
                            e.Data.Finished,
                            p.Tx[TransmitterID.Tx1].Frequency_kHz,
                            p.Tx[TransmitterID.Tx2].Frequency_kHz,
                            0,
                            "",
                            txData,
                            Measurements.Metadata
                                .Where (pair => e.Data.Points.ContainsKey (pair.Key))
                                .Select (pair => new ApiServer.Sample.RxData(
                                    pair.Value.Product.GetRxFrequency_kHz (p.Tx[TransmitterID.Tx1].Frequency_kHz, p.Tx[TransmitterID.Tx2].Frequency_kHz),
                                    e.Data.Points[pair.Key].Items[0].Y,
                                    PimUnitConverter.ToDBc(e.Data.Points[pair.Key].Items[0].Y, p.Tx[TransmitterID.Tx1].Power_dBm, p.Tx[TransmitterID.Tx2].Power_dBm),
                                    Measurements.Peak[pair.Value.Product].Y,
                                    PimUnitConverter.ToDBc (Measurements.Peak[pair.Value.Product].Y,
                                        Measurements.Peak[pair.Value.Product].Tx[TransmitterID.Tx1].Power_dBm,
                                        Measurements.Peak[pair.Value.Product].Tx[TransmitterID.Tx2].Power_dBm),
                                    pair.Value.Product.Order)
                                    )
                                .ToArray ()
                        ));
                    }
                }
                else if (e.ModeID == ModeId.Pim)
                {
                    // PIM sweep mode queues one sample for each point of each product present in
                    // the event, rather than one sample per event.
                    if (Samples == null)
                    {
                        m_logger?.LogDebug ($"[APISession] Instrument ({m_instrument?.Id}), PIM Sweep Mode - Cannot add sample {SampleCount}. Samples is null.");
                        return;
                    }

                    if (Samples.IsAddingCompleted)
                    {
                        m_logger?.LogDebug ($"[APISession] Instrument ({m_instrument?.Id}), PIM Sweep Mode - Cannot add sample {SampleCount}. Samples is marked as AddingCompleted.");
                        return;
                    }
                    foreach (var pair in Measurements.Metadata)
                    {
                        // Metadata products without points in this event are skipped silently.
                        if (e.Data.Points.TryGetValue(pair.Key, out var data))
                        {
                            foreach (var p in data.Items)
                            {
                                var txData = new Dictionary<TransmitterID, ApiServer.Sample.TxData> ();

                                foreach (TransmitterID index
                                         in Enum.GetValues (typeof (TransmitterID)))
                                {
                                    txData[index] = new (
                                        p.Tx[index].Frequency_kHz,
                                        p.Tx[index].Power_dBm,
                                        PimUnitConverter.DBmToWatts (p.Tx[index].Power_dBm),
                                        false,
                                        p.Tx[index].On &&
                                        Math.Abs (p.Tx[index].PowerSetPoint_dBm - p.Tx[index].Power_dBm) > 0.35,
                                        p.Tx[index].On &&
                                        Math.Abs (p.Tx[index].PowerSetPoint_dBm - p.Tx[index].Power_dBm) > 2,
                                        p.Tx[index].On,
                                        p.Tx[index].Temperature_degC);
                                }

                                // The carrier frequencies come from the session's F1_kHz and
                                // F2_kHz, not from the point. The sweep direction label is "F1Up"
                                // when Tx1 is swept and "F2Down" for any other transmitter.
                                // TxStep_kHz.Value throws if the metadata has no step.
                                Samples.Add (new ApiServer.Sample (
                                    SampleCount++,
                                    SampleTotal,
                                    e.Data.Finished,
                                    F1_kHz,
                                    F2_kHz,
                                    pair.Value.TxStep_kHz.Value,
                                    pair.Value.TxSweepID.Value == TransmitterID.Tx1 ? "F1Up" : "F2Down",
                                    txData,
                                    new[]
                                    {
                                        new ApiServer.Sample.RxData (
                                            p.X,
                                            p.Y,
                                            PimUnitConverter.ToDBc (p.Y, p.Tx[TransmitterID.Tx1].Power_dBm, p.Tx[TransmitterID.Tx2].Power_dBm),
                                            Measurements.Peak[pair.Value.Product].Y,
                                            PimUnitConverter.ToDBc (Measurements.Peak[pair.Value.Product].Y,
                                                Measurements.Peak[pair.Value.Product].Tx[TransmitterID.Tx1].Power_dBm,
                                                Measurements.Peak[pair.Value.Product].Tx[TransmitterID.Tx2].Power_dBm),
                                            pair.Value.Product.Order)
                                    }
                                ));
                            }
                        }
                    }
                }
                else
                {
                    // Any mode other than Time or PIM is handled as RTF and writes to RtfSamples
                    // instead of Samples.
                    if (RtfSamples == null)
                    {
                        m_logger?.LogDebug($"[APISession] Instrument ({m_instrument?.Id}), RTF Mode - Cannot add sample {SampleCount}. Samples is null.");
                        return;
                    }

                    if (RtfSamples.IsAddingCompleted)
                    {
                        m_logger?.LogDebug($"[APISession] Instrument ({m_instrument?.Id}), RTFMode - Cannot add sample {SampleCount}. RTFSamples is marked as AddingCompleted.");
                        return;
                    }

                    foreach (var pair in Measurements.Metadata)
                    {
                        if (e.Data.Points.TryGetValue(pair.Key, out var data))
                        {
                            //Get the total number of points before the adding to the Queue below. It will be used to know when we are done sweeping.
                            SampleTotal = data.Items.Count;

                            // PIM-type products carry the product and a dBc value. Other types are
                            // queued only as X/Y pairs.
                            if (pair.Value.Type == MeasurementType.PIM) //Power Sweeps
                            {
                                // Standard, enhanced and Prony results share one SampleCount
                                // sequence. They are queued in that order, so the enhanced and
                                // Prony indexes continue after the standard ones and can exceed
                                // SampleTotal.
                                foreach (var p in data.Items)
                                {
                                    RtfSamples.Add(new ApiServer.RtfSample(
                                    SampleCount++,
                                    SampleTotal,
                                    e.Data.Finished,
                                    pair.Value.Type,
                                    RtfResultsType.Standard,                                    
                                    pair.Value.Product,
                                    p.X,
                                    p.Y,
                                    PimUnitConverter.ToDBc(p.Y, p.Tx[TransmitterID.Tx1].Power_dBm, p.Tx[TransmitterID.Tx2].Power_dBm)));
                                }

                                // Reusing data as the out variable replaces the standard series.
                                // This is harmless because the standard loop above has finished.
                                if (e.Data.EnhancedPoints.TryGetValue(pair.Key, out data))
                                {
                                    foreach (var p in data.Items)
                                    {
                                        RtfSamples.Add(new ApiServer.RtfSample(
                                            SampleCount++,
                                            SampleTotal,
                                            e.Data.Finished,
                                            pair.Value.Type,
                                            RtfResultsType.Enhanced,
                                            pair.Value.Product,
                                            p.X,
                                            p.Y,
                                            PimUnitConverter.ToDBc(p.Y, p.Tx[TransmitterID.Tx1].Power_dBm, p.Tx[TransmitterID.Tx2].Power_dBm)));
                                    }
                                }

                                // Prony results are optional. A product without them adds nothing
                                // for this type.
                                if (e.Data.PronyPoints.TryGetValue(pair.Key, out data))
                                {
                                    foreach (var p in data.Items)
                                    {
                                        RtfSamples.Add(new ApiServer.RtfSample(
                                            SampleCount++,
                                            SampleTotal,
                                            e.Data.Finished,
                                            pair.Value.Type,
                                            RtfResultsType.Prony,
                                            pair.Value.Product,
                                            p.X,
                                            p.Y,
                                            PimUnitConverter.ToDBc(p.Y, p.Tx[TransmitterID.Tx1].Power_dBm, p.Tx[TransmitterID.Tx2].Power_dBm)));
                                    }
                                }
                            }
                            else //DTP Sweeps
                            {
                                // Non-PIM products are queued with the shorter RtfSample
                                // constructor, which takes no product and no dBc value.
                                foreach (var p in data.Items)
                                {
                                    RtfSamples.Add(new ApiServer.RtfSample(
                                    SampleCount++,
                                    SampleTotal,
                                    e.Data.Finished,
                                    pair.Value.Type,
                                    RtfResultsType.Standard,
                                    p.X,
                                    p.Y));
                                }

                                if (e.Data.EnhancedPoints.TryGetValue(pair.Key, out data))
                                {
                                    foreach (var p in data.Items)
                                    {
                                        RtfSamples.Add(new ApiServer.RtfSample(
                                            SampleCount++,
                                            SampleTotal,
                                            e.Data.Finished,
                                            pair.Value.Type,
                                            RtfResultsType.Enhanced,
                                            p.X,
                                            p.Y));
                                    }
                                }

                                if (e.Data.PronyPoints.TryGetValue(pair.Key, out data))
                                {
                                    foreach (var p in data.Items)
                                    {
                                        RtfSamples.Add(new ApiServer.RtfSample(
                                            SampleCount++,
                                            SampleTotal,
                                            e.Data.Finished,
                                            pair.Value.Type,
                                            RtfResultsType.Prony,
                                            p.X,
                                            p.Y));
                                    }
                                }
                            }
                        }

                        //Add DTP Sweep Points
                        if (e.Data.RtfSweepPoints.TryGetValue(pair.Key, out var sweepData))
                        {
                            // Sweep points have their own counter, DtpSweepSampleCount. Their
                            // total is the size of this product's sweep series, independent of
                            // SampleTotal.
                            foreach (var p in sweepData.Items)
                            {
                                DtpSweepSamples.Add(new ApiServer.DTPSweepSample(
                                DtpSweepSampleCount++,
                                sweepData.Items.Count,
                                e.Data.Finished,                               
                                pair.Value.Product,
                                p.Frequency_kHz,
                                p.PrimaryPower_dBm,
                                p.Phase_deg));
                            }
                        }
                    }
                }

                // Completing the queues ends any blocking consumption on them. This point is
                // reached only if no early return above was taken.
                if (e.Data.Finished)
                {
                    // SampleCount has already been incremented past the last sample, so
                    // SampleCount-1 is the index of the last sample queued.
                    m_logger?.LogDebug ($"[APISession] Instrument ({m_instrument?.Id}), Finished adding {SampleCount-1} Samples");

                    // RTF completes both of its queues. Every other mode completes Samples, which
                    // must be non-null at this point.
                    if (e.ModeID == ModeId.Rtf)
                    {
                        RtfSamples.CompleteAdding();
                        DtpSweepSamples.CompleteAdding();
                    }
                    else Samples.CompleteAdding();
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are logged and not rethrown, so a failing event does not
                // propagate back to the instrument's event source.
                m_logger?.LogError ($"Instrument ({m_instrument?.Id}), API OnMeasurement Event Exception:", ex);
                // A failure on the last event still ends the queues, so a waiting trigger returns
                // and reports the exception.
                if (e.Data != null && e.Data.Finished)
                {
                    // The exception is kept in MeasurementException so the caller can report it
                    // after the queues close.
                    MeasurementException = ex;
                    if (e.ModeID == ModeId.Rtf)
                    {
                        // The IsAddingCompleted checks matter because CompleteAdding on a queue
                        // that is already completed would throw again inside the catch.
                        if (RtfSamples != null && !RtfSamples.IsAddingCompleted) RtfSamples.CompleteAdding();
                        if (DtpSweepSamples != null && !DtpSweepSamples.IsAddingCompleted) DtpSweepSamples.CompleteAdding();
                    }
                    else if (Samples != null && !Samples.IsAddingCompleted) Samples.CompleteAdding();
                }
            }
        }
    }
}
