namespace Gardezo.CaaCore;

using System.Reactive.Disposables;
using System.Reactive.Linq;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.FtdiSharp;
using Gardezo.Platform;
using CaaSweepData = SweepData;

/// <summary>
/// Base class for a Caa sweep. Subclasses hold the sweep settings and push them to the instrument
/// in ConfigureSweepAsync; this class normalises those settings and runs the polling loop.
/// </summary>
public abstract class CaaSweeper
{
    public static readonly int SWEEP_LOOP_SIMPLE_DATA_DELAY = 40;
    public static readonly int SWEEP_LOOP_MIN_DELAY = 5;
    public static readonly int SWEEP_LOOP_MAX_DELAY = 60;

    /// <summary>
    /// Minimum gap, in dB, kept between the low and the high rx switch thresholds after clamping.
    /// </summary>
    public static readonly int RX_THRESHOLD_MAX_HYSTERESIS = 3;
    public static readonly int RX_LOW_THRESHOLD_MIN = -45;
    public static readonly int RX_LOW_THRESHOLD_MAX = -32;
    public static readonly int RX_HIGH_THRESHOLD_MIN = -50;
    public static readonly int RX_HIGH_THRESHOLD_MAX = -35;

    private Caa m_caa;

    public abstract Dictionary<SynthType, SynthOperation> SynthOperations { get; set; }
    public abstract List<Range> SweepRanges_kHz { get; set; }
    public abstract uint NumberSweeps { get; set; }
    public abstract bool RxSwitchingEnabled { get; set; }
    public abstract double RxHighThreshold_dBm { get; set; }
    public abstract double RxLowThreshold_dBm { get; set; }

    public bool SimpleData { get; set; }

    /// <summary>
    /// Configure the Caa for a new Sweep
    /// </summary>
    /// <param name="state">Sweep Instrument State</param>
    /// <param name="injectionSide">First injection side</param>
    /// <param name="altFreq_kHz">Alt frequency. 0 Disables alt region.</param>
    public abstract Task ConfigureSweepAsync(InstrumentState state, LoInjectionSide injectionSide, double altFreq_kHz);
    public abstract Task<uint> SetupTransometerTxAsync(ushort startOffset_ms, byte pointDelay_ms);
    public abstract Task SetupTransometerRxAsync(uint start_ticks, ushort startOffset_ms, byte pointDelay_ms, float ifFilterOffset_kHz);

    public CaaSweeper(Caa caa)
    {
        m_caa = caa;
    }

    /// <summary>
    /// Configures the Sweep for a Caa
    /// </summary>
    /// <param name="state">Sweep Instrument State</param>
    /// <param name="synthOperations">List of operations and their associated Synths</param>
    /// <param name="sweepRanges_kHz">List of sweep ranges in increasing order</param>
    /// <param name="numPoints">Number of points in either formula A: (End/Start) inclusive, or B: single range of End-Start and values equally spaced</param>
    /// <param name="numberSweeps">0 = Sweep forever.</param>
    /// <param name="injectionSide">First injection side</param>
    /// <param name="altFreq_kHz">Optional: Alt frequency. 0 Disables alt region.</param>
    /// <param name="simpleData">Optional: Lightwieght PortSweepData results</param>
    public Task SetupSweepAsync(InstrumentState state, Dictionary<SynthType, SynthOperation> synthOperations, List<Range> sweepRanges_kHz, uint numPoints, uint numberSweeps, LoInjectionSide injectionSide, double altFreq_kHz = 0, bool simpleData = false)
    => SetupSweepAsync(state, synthOperations, sweepRanges_kHz, numPoints, numberSweeps, injectionSide, false, 0, 0, altFreq_kHz, simpleData);
    /// <param name="rxSwithcingEnabled">Optional: Enable rx switching</param>
    /// <param name="rxHighThreshold_dBm">Optional: Rx High Threshold for switching</param>
    /// <param name="rxLowThreshold_dBm">Optional: Rx Low Threshold for switching</param>
    public Task SetupSweepAsync(InstrumentState state, Dictionary<SynthType, SynthOperation> synthOperations, List<Range> sweepRanges_kHz, uint numPoints, uint numberSweeps, LoInjectionSide injectionSide, bool rxSwithcingEnabled, double rxHighThreshold_dBm, double rxLowThreshold_dBm, double altFreq_kHz = 0, bool simpleData = false)
    {
        // Rebuilds each range with a step taken from numPoints. The caller's ranges are not
        // modified.
        List<Range> newSweepRanges = new List<Range>();
        foreach (Range range in sweepRanges_kHz)
        {
            // Zero points is treated as one point, which also keeps the division by (numPoints -
            // 1) below from dividing by zero.
            if (numPoints < 1)
            {
                numPoints = 1;
            }
            // A single point collapses the range to its midpoint with step 0. For example,
            // 100..200 kHz becomes 150..150 kHz.
            Range newRange = numPoints == 1 ? new Range((range.Start + range.End) / 2, (range.Start + range.End) / 2) : new Range(range);
            // With 5 points over 100..200 kHz the span is 100, so the step is 100 / 4 = 25 kHz.
            newRange.Step = numPoints == 1 ? 0 : newRange.Span / (numPoints - 1);
            newSweepRanges.Add(newRange);
        }

        return SetupSweepAsync(state, synthOperations, newSweepRanges, numberSweeps, injectionSide, rxSwithcingEnabled, rxHighThreshold_dBm, rxLowThreshold_dBm, altFreq_kHz, simpleData);
    }

    /// <summary>
    /// Configures the Sweep for a Caa
    /// </summary>
    /// <param name="state">Sweep Instrument State</param>
    /// <param name="synthOperations">List of operations and their associated Synths</param>
    /// <param name="sweepRanges_kHz">List of sweep ranges in increasing order</param>
    /// <param name="numberSweeps">0 = Sweep forever.</param>
    /// <param name="injectionSide">First injection side</param>
    /// <param name="altFreq_kHz">Optional: Alt frequency. 0 Disables alt region.</param>
    /// <param name="simpleData">Optional: Lightwieght PortSweepData results</param>
    public Task SetupSweepAsync(InstrumentState state, Dictionary<SynthType, SynthOperation> synthOperations, List<Range> sweepRanges_kHz, uint numberSweeps, LoInjectionSide injectionSide, double altFreq_kHz = 0, bool simpleData = false)
    => SetupSweepAsync(state, synthOperations, sweepRanges_kHz, numberSweeps, injectionSide, false, 0, 0, altFreq_kHz, simpleData);

    /// <summary>
    /// Configures the Sweep for a Caa
    /// </summary>
    /// <param name="state">Sweep Instrument State</param>
    /// <param name="synthOperations">List of operations and their associated Synths</param>
    /// <param name="sweepRanges_kHz">List of sweep ranges in increasing order</param>
    /// <param name="numberSweeps">0 = Sweep forever.</param>
    /// <param name="injectionSide">First injection side</param>
    /// <param name="rxSwitchingEnabled">Optional: Enable rx switching</param>
    /// <param name="rxHighThreshold_dBm">Optional: Rx High Threshold for switching</param>
    /// <param name="rxLowThreshold_dBm">Optional: Rx Low Threshold for switching</param>
    /// <param name="altFreq_kHz">Optional: Alt frequency. 0 Disables alt region.</param>
    /// <param name="simpleData">Optional: Lightwieght PortSweepData results</param>
    public Task SetupSweepAsync(InstrumentState state, Dictionary<SynthType, SynthOperation> synthOperations, List<Range> sweepRanges_kHz, uint numberSweeps, LoInjectionSide injectionSide, bool rxSwitchingEnabled, double rxHighThreshold_dBm, double rxLowThreshold_dBm, double altFreq_kHz = 0, bool simpleData = false)
    {
        SimpleData = simpleData;
        SynthOperations = synthOperations;

        List<Range> newSweepRanges_kHz = new List<Range>();
        foreach (Range range in sweepRanges_kHz)
        {
            Range newRange = new Range(range);
            // Rounds the step up to a whole multiple of the instrument's minimum step. With a 10
            // kHz minimum, 25 becomes 30, and a step of 0 stays 0.
            newRange.Step = Math.Ceiling(newRange.Step / m_caa.MinimumStepSize_kHz) * m_caa.MinimumStepSize_kHz;
            newSweepRanges_kHz.Add(newRange);
        }

        SweepRanges_kHz = newSweepRanges_kHz;
        NumberSweeps = numberSweeps;
        // Rx switching is honoured only for the xr_100 and xrt_1a states. For any other state it
        // is forced off.
        RxSwitchingEnabled = state is InstrumentState.xr_100 or InstrumentState.xrt_1a ? rxSwitchingEnabled : false;
        // Each threshold is clamped into its own range: the high threshold to -50..-35 dBm and the
        // low threshold to -45..-32 dBm.
        RxHighThreshold_dBm = rxHighThreshold_dBm < RX_HIGH_THRESHOLD_MIN ? RX_HIGH_THRESHOLD_MIN : (rxHighThreshold_dBm > RX_HIGH_THRESHOLD_MAX ? RX_HIGH_THRESHOLD_MAX : rxHighThreshold_dBm);
        RxLowThreshold_dBm = rxLowThreshold_dBm < RX_LOW_THRESHOLD_MIN ? RX_LOW_THRESHOLD_MIN : (rxLowThreshold_dBm > RX_LOW_THRESHOLD_MAX ? RX_LOW_THRESHOLD_MAX : rxLowThreshold_dBm);
        // This enforces low >= high + 3 dB. For example, high -35 and low -40 gives a gap of -5,
        // which is less than 3, so low is raised to -32.
        if (RxLowThreshold_dBm - RxHighThreshold_dBm < RX_THRESHOLD_MAX_HYSTERESIS)
        {
            RxLowThreshold_dBm = RxHighThreshold_dBm + RX_THRESHOLD_MAX_HYSTERESIS;
        }

        return ConfigureSweepAsync(state, injectionSide, altFreq_kHz);
    }

    /// <summary>
    /// Sweep
    /// </summary>
    public IObservable<CaaSweepData> Sweep(MeasurementMode mode, CancellationToken cancellationToken)
    {
        // The sweep runs on a thread-pool task. The returned disposable does nothing, so the only
        // way to stop the sweep is through the cancellation token.
        return Observable.Create<CaaSweepData>((IObserver<CaaSweepData> obs) => {
            Task.Run(async () => {
                // Cancellation is not reported as an error; it falls through to OnCompleted. Any
                // other exception goes to OnError, and in that case OnCompleted is skipped.
                try { await SweepAsync(obs, mode, cancellationToken); }
                catch (TaskCanceledException) { }
                catch (Exception ex) { obs.OnError(ex); return; }
                obs.OnCompleted();
            });
            return Disposable.Empty;
        });
    }

    /// <summary>
    /// Polls sweep data until the firmware reports IDLE, cancellation is requested, or a
    /// forward-power or over-temperature alarm occurs. ERROR or a timeout throws. The finally block
    /// always stops the measurement and restores polling.
    /// </summary>
    public async Task SweepAsync(IObserver<CaaSweepData> obs, MeasurementMode mode, CancellationToken cancellationToken)
    {
        bool sweeping = true;
        try
        {
            // Background polling is stopped before the measurement starts. It is restarted in the
            // finally block.
            m_caa.StopPolling();
            int getDataStartTime = Environment.TickCount;
            await m_caa.StartMeasurementAsync(mode);
            double? receiverTemperature_C = null;
            int sweepSectionIndex = 0;
            int start = Environment.TickCount;

            int delay_ms = 20;      // Default delay at beginning of sweep
            int fwWaitMin_ms = 30;  // Shorten delay if below this
            int fwWaitMax_ms = 50;  // Lengthen delay if above this

            MovingAverage coreWaitAvg_ms = new MovingAverage();
            MovingAverage fwWaitAvg_ms = new MovingAverage();
            int loopsSinceChange = 0;
            int lastSweepDataCount = 0;
            // In simple mode, one reading is taken and discarded before the loop starts.
            if (SimpleData)
            {
                await Task.Delay(100);
                CaaSimpleSweepData sd = await m_caa.GetSimpleSweepDataAsync();
            }
            while (sweeping && !cancellationToken.IsCancellationRequested)
            {
                // The delay depends on the mode. Simple mode uses a fixed delay. Otherwise, if the
                // last reply reported queued data, the loop waits only 1 ms to drain it; if not,
                // it uses the adaptive delay.
                await Task.Delay(SimpleData ? SWEEP_LOOP_SIMPLE_DATA_DELAY : (lastSweepDataCount > 0 ? 1 : delay_ms), cancellationToken);
                // The deadline is set just before the fetch, so it only trips if a single fetch
                // takes longer than 50 s.
                int waitTimeout = Environment.TickCount + 50000;
                getDataStartTime = Environment.TickCount;
                CaaPortSweepData sweepData;
                if (SimpleData)
                {
                    CaaSimpleSweepData sd = await m_caa.GetSimpleSweepDataAsync();
                    sweepData = new CaaPortSweepData() {
                        Alarms = sd.Alarms,
                        Complete = sd.Complete,
                        DataRange_Hz = sd.DataRange_Hz,
                        Length = 1,
                        Mode = sd.Mode,
                        NumberPorts = 1,
                        OutOfSync = sd.OutOfSync,
                        PollDataUpdated = sd.PollDataUpdated,
                        State = sd.State,
                        SweepDataDuration_ms = sd.SweepDataDuration_ms,
                        SweepDataStartTime_ms = sd.SweepDataStartTime_ms,
                        SweepIteration = sd.SweepIteration,
                        SweepRangeIndex = sd.SweepRangeIndex,
                        SwState = sd.SwState,
                        SweepDataQueueCount = 0,                        // Not used => Hopefuly always 0
                        FirmwareWaitForData_ms = sd.FirmwareWaitForData_ms
                    };
                    sweepData.Data[0] = sd.Peak;
                    sweepData.InjectionSide[0] = sd.InjectionSide;
                }
                else
                {
                    sweepData = await m_caa.GetSweepDataAsync();
                }

                // Round-trip time measured on the host, including the firmware's own wait.
                int coreWaitForData_ms = Environment.TickCount - getDataStartTime;
                coreWaitAvg_ms.AddSample(coreWaitForData_ms);
                fwWaitAvg_ms.AddSample(sweepData.FirmwareWaitForData_ms);
                decimal trxAvg_ms = coreWaitAvg_ms.Average - fwWaitAvg_ms.Average;
                // Dynamically adjust length of delay between GetSweepDataAsync requests
                if (++loopsSinceChange > 8 && fwWaitAvg_ms.Full)
                {
                    if (fwWaitAvg_ms.Average < fwWaitMin_ms)
                    {
                        delay_ms = Math.Max(delay_ms - 5, SWEEP_LOOP_MIN_DELAY);
                        loopsSinceChange = 0;
                    }
                    else if (fwWaitAvg_ms.Average > fwWaitMax_ms)
                    {
                        delay_ms = Math.Min(delay_ms + 5, SWEEP_LOOP_MAX_DELAY);
                        loopsSinceChange = 0;
                    }
                }
                lastSweepDataCount = sweepData.SweepDataQueueCount;

                if (sweepData.SwState == SweepState.Error)
                {
                    throw new CaaException("CaaSweeper Failed: Error");
                }
                // IDLE ends the sweep, and the reading that reported it is not emitted.
                if (sweepData.SwState == SweepState.Idle)
                {
                    sweeping = false;
                }

                if (Environment.TickCount > waitTimeout)
                {
                    throw new CaaException("CaaSweeper Failed: DataReady timeout");
                }

                if (!sweeping || cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Process the SweepData
                CaaSweepData data = new CaaSweepData(m_caa.Identifier, sweepData);
                // FindRange returns null when no range contains the last frequency. Whether
                // new(...) accepts null depends on Range.
                data.SweepRange_kHz = new(FindRange(data, SweepRanges_kHz));
                // A forward-power or over-temperature alarm still emits the current reading; the
                // loop then exits on the next pass.
                if (CaaInfo.GetIvaAlarms(sweepData.Alarms).Contains(AlarmFlags.ForwardPowerOutOfRange))
                {
                    sweeping = false;
                }

                if (CaaInfo.GetIvaAlarms(sweepData.Alarms).Contains(AlarmFlags.OverTemperature))
                {
                    sweeping = false;
                    Console.WriteLine("AlarmFlags.OverTemperature");
                }
                // The temperature is re-polled only when the firmware flags updated poll data, or
                // on the first reading.
                if (data.PollDataUpdated || !receiverTemperature_C.HasValue)
                {
                    CaaInfo info = await m_caa.PollAsync();
                    receiverTemperature_C = (double)info.ReceiverTemp_C.Value;
                }
                data.ReceiverTemperature_C = receiverTemperature_C;

                data.CalibratedValues = m_caa.Calibrate(data);
                // Calibrate may return null. It is replaced with an empty list so observers never
                // see null.
                if (data.CalibratedValues == null)
                {
                    data.CalibratedValues = new List<double[]>();
                }
                obs.OnNext(data);

                ++sweepSectionIndex;
                if (data.Complete)
                {
                    sweepSectionIndex = 0;
                }
            }

        }
        finally
        {
            // Stop sweeping
            try
            {
                // Stop errors are swallowed so that they cannot mask the exception that ended the
                // sweep.
                await m_caa.StopMeasurementAsync();
                m_caa.StartPolling();
            }
            catch { }
        }
    }

    /// <summary>
    /// Attempt to find a <c>Range</c> in <c>ranges_kHz</c> that contains the last frequency of <c>data</c>
    /// </summary>
    /// <param name="data">Sweep data to test frequencies for a match</param>
    /// <param name="ranges_kHz">Available ranges in ascending frequency order to find a 'best match' given one of the frequency values in data.Frequencies_kHz</param>
    /// <returns><c>null</c> is no fit is found. Otherwise, returns the corresponding Range object.</returns>
    protected static Range FindRange(CaaSweepData data, List<Range> ranges_kHz)
    {
        // Last() throws if the data has no frequencies.
        double lastFrequency_kHz = data.Frequencies_kHz.Last();
        // The first range that contains the frequency wins, with both ends inclusive, so where
        // ranges overlap the earlier one is chosen.
        return ranges_kHz.FirstOrDefault(r => r.Start <= lastFrequency_kHz && lastFrequency_kHz <= r.End); // Standard Range
    }

    protected void Log(string message, params object[] args)
    {
        // The message is used as a format string, so literal braces in it must be doubled.
        Console.WriteLine(string.Format($"[{GetType().Name}] {message}", args));
    }
}
