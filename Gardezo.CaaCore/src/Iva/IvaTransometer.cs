/*
 * Runs a transmission sweep in which the transmitting unit steps its stimulus and each receiving
 * unit samples at matching points, then normalises each receiver's calibrated readings by the
 * forward power measured at the transmitter. Sweep resets the per-sweep state, configures every
 * sweeper with a shared start tick and delays, and merges their data streams. Process takes each
 * item in turn and queues receiver and transmitter data separately. Transmitter data for the
 * current iteration becomes forward power keyed by frequency or time, and receiver data is
 * released only once the transmitter points it needs exist. Out-of-sync receiver results are
 * dropped and counted, and that count lengthens the start delay of later sweeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore.Iva
{
    public class IvaTransometer : CaaTransometer
    {
        #region -- Data --
        /// <summary>
        /// Counts dropped out-of-sync receiver results; nothing here resets it, so it accumulates
        /// across sweeps of this instance and sets the extra start delay.
        /// </summary>
        private int m_outOfSyncCount = 0;

        /// <summary>
        /// Per-receiver position in m_forwardPower for time-mode normalisation.
        /// </summary>
        private Dictionary<string, int> m_rxTimeIndex = new Dictionary<string, int>();
        #endregion

        #region -- Constructors --
        public IvaTransometer(Iva iva) : base(iva)
        {
        }
        #endregion

        #region -- Operations --
        public override IObservable<TransometerResult> Sweep(CancellationToken cancellationToken)
        {
            // Defer runs the setup on each subscription, so every subscriber gets freshly reset
            // queues and reconfigured instruments.
            return Observable
                .Defer(async () =>
                {
                    // Initialize variables for each sweep
                    m_sweepIteration = 0;
                    m_timeIndex = 0;
                    m_rxTimeIndex = new Dictionary<string, int>();
                    m_forwardPower = new Dictionary<double, double?>();
                    m_txDataProcessed = new List<double>();
                    m_txDataOutOfSync = new Dictionary<double, bool>();
                    m_rxDataQueue = new Dictionary<string, Queue<SweepData>>();
                    m_txDataQueue = new Queue<SweepData>();

                    // The transmitter sweeps both stimulus and LO frequency; the repeat count is 0
                    // when continuous and 1 otherwise.
                    await m_caa.Sweeper.SetupSweepAsync(
                        InstrumentState.Transometer, 
                        new Dictionary<SynthType, SynthOperation>()
                        {
                            { SynthType.Stimulus, SynthOperation.Frequency },
                            { SynthType.LocalOsc, SynthOperation.Frequency }
                        }, 
                        new List<Range> { SweepRange_kHz }, m_continuous ? 0u : 1u,
                        LoInjectionSide.Low, 0);

                    foreach (var rx in m_rxCaas)
                    {
                        // Receivers sweep the same range with only the LO tuned and the stimulus
                        // left unchanged, and they pass the receive thresholds.
                        await rx.Sweeper.SetupSweepAsync(
                            InstrumentState.Receiver, 
                            new Dictionary<SynthType, SynthOperation>()
                            {
                                { SynthType.Stimulus, SynthOperation.Nc },
                                { SynthType.LocalOsc, SynthOperation.Frequency }
                            },
                            new List<Range> { SweepRange_kHz }, m_continuous ? 0u : 1u, 
                            LoInjectionSide.Low, true, 
                            RxHighThreshold_dBm, RxLowThreshold_dBm, 0);
                    }

                    var sweeps = new List<IObservable<SweepData>>();

                    // Extra delay grows with earlier sync failures: 0 ms with none, 100 ms for one
                    // to four, and 200 ms for five or more.
                    var extraDelay_ms = m_outOfSyncCount > 4 ? 200 :
                                        m_outOfSyncCount > 0 ? 100 :
                                        0;

                    // Each receiver adds 600 ms, so two receivers with one earlier failure give
                    // 1800 + 100 + 1200 = 3100 ms.
                    var startOffset_ms = (ushort)(1800 + extraDelay_ms + m_rxCaas.Count * 600);
                    // Rounded and cast to byte, so the point delay is carried in whole
                    // milliseconds.
                    byte pointDelay_ms = (byte)Math.Round(Syncer.PointDelay_ms);

                    // If only measuring 2 points and pointDelay < 30, set to 30
                    if ((int)(SweepRange_kHz.Span / SweepRange_kHz.Step) + 1 < 3 && pointDelay_ms < 30)
                    {
                        pointDelay_ms = 30;
                    }

                    // The start tick returned by the transmitter goes to every receiver, so all
                    // units count their offsets from the same moment.
                    var startTicks = await m_caa.Sweeper.SetupTransometerTxAsync(startOffset_ms, pointDelay_ms);
                    sweeps.Add(m_caa.Sweeper.Sweep(MeasurementMode.Transometer, cancellationToken));

                    foreach (var rx in m_rxCaas)
                    {
                        // Receivers start half a point delay minus 5 ms after the transmitter
                        // offset, sampling inside each transmitted point: an offset of 3000 ms
                        // with a 30 ms delay gives 3010 ms, and any fraction is truncated by the
                        // ushort cast.
                        await rx.Sweeper.SetupTransometerRxAsync(startTicks, (ushort)(startOffset_ms + (pointDelay_ms / 2.0 - 5.0)),
                            pointDelay_ms, m_caa.TransometerCalibration.GetOrAddReceiver(rx.Identifier).IFFilterOffset_kHz);
                        sweeps.Add(rx.Sweeper.Sweep(MeasurementMode.Transometer, cancellationToken));
                    }

                    // ObserveOn delivers merged items one at a time and Process does all its work
                    // when subscribed, so the shared fields are updated by one item at a time.
                    return Observable.Merge(sweeps);
                })
                .ObserveOn(Scheduler.Default)
                .SelectMany(data => Process(data));
        }

        /// <summary>
        /// Consumes one sweep item, emits the normalised receiver results it makes ready, then
        /// completes; items that cannot be matched yet stay queued for later calls.
        /// </summary>
        private IObservable<TransometerResult> Process(SweepData data)
        {
            return Observable.Create<TransometerResult>(obs => {
                // Keep track of received data until complete sweep needed for split
                if (m_rxCaas.Any(caa => caa.Identifier == data.Identifier))
                {
                    // Add to queue until matching Tx data is available
                    if (!m_rxDataQueue.ContainsKey(data.Identifier))
                    {
                        m_rxDataQueue[data.Identifier] = new Queue<SweepData>();
                    }

                    m_rxDataQueue[data.Identifier].Enqueue(data);
                }
                else
                {
                    // Add to queue until matching Rx data is available
                    m_txDataQueue.Enqueue(data);
                }

                // A new iteration starts only when every receiver queue has data for the next
                // iteration at its head, for example current 0 with all heads at 1; forward power,
                // time positions and transmitter bookkeeping are then reset.
                if (m_rxDataQueue.Count > 0 && m_rxDataQueue.Values.All(q => q.Count > 0 && q.Peek().SweepIteration == m_sweepIteration+1))
                {
                    m_forwardPower = new Dictionary<double, double?>();
                    m_sweepIteration = m_rxDataQueue.First().Value.Peek().SweepIteration;
                    m_rxTimeIndex = new Dictionary<string, int>();
                    m_txDataProcessed = new List<double>();
                    m_txDataOutOfSync = new Dictionary<double, bool>();
                }

                // The cast throws InvalidCastException if the unit's factory calibration is of
                // another type.
                IvaFactoryCalibration calibration = (IvaFactoryCalibration)((Iva)m_caa).FactoryCalibration;

                while (m_txDataQueue.Count > 0)
                {
                    // Transmitter items from a later iteration wait in the queue until the
                    // iteration advances.
                    if (m_txDataQueue.Peek().SweepIteration != m_sweepIteration)
                        break;

                    var txData = m_txDataQueue.Dequeue();

                    // Calculate forward power
                    var processedData = calibration.ReflectometerData.ForwardPowerAvailable ?
                        ((Iva)m_caa).Calibrate(txData, calibration.ReflectometerData.TemperatureCoefficients) :
                        null;

                    // Calibrate runs once per transmitter item, and processedData is null when
                    // forward power is unavailable, in which case it is never indexed.
                    for (int i = 0; i < txData.Count; i++)
                    {
                        // x-axis used to sweep forward power cal
                        var x = txData.TimeMode ? txData.Times_ms[i] : txData.Frequencies_kHz[i];

                        // y-axis used for forward power cal
                        var y = txData.TimeMode ? txData.Frequencies_kHz[0] : txData.Frequencies_kHz[i];

                        // Uses the first injection side recorded for this point.
                        var injectionSide = txData.LoInjectionSide[i][0];

                        // If forward power is available, storing forward power for measurements
                        if (calibration.ReflectometerData.ForwardPowerAvailable)
                        {
                            m_forwardPower[x] = calibration.ReflectometerData.GetForwardPower_dBm(y, injectionSide, processedData[i]);
                        }

                        // Every transmitter point is recorded as processed, with its out-of-sync
                        // flag, whether or not forward power exists; receivers are held back on
                        // this list.
                        m_txDataProcessed.Add(x);
                        m_txDataOutOfSync[x] = txData.OutOfSync;
                    }
                }

                foreach (var kvp in m_rxDataQueue)
                {
                    while (kvp.Value.Count > 0)
                    {
                        // Receiver items are taken in queue order and only for the current
                        // iteration; the first item that is not ready stops that receiver's queue.
                        if (kvp.Value.Peek().SweepIteration != m_sweepIteration)
                            break;
                        if (kvp.Value.Peek().TimeMode)
                        {
                            // In time mode a receiver item waits until the transmitter has
                            // processed a time at least as late as its last sample.
                            if (m_txDataProcessed.Count == 0 || kvp.Value.Peek().Times_ms.Max() > m_txDataProcessed.Max())
                                break;
                        }
                        else
                        {
                            // In frequency mode every receiver frequency must already be
                            // processed, which also guarantees that the out-of-sync lookup below
                            // finds each key.
                            if (!kvp.Value.Peek().Frequencies_kHz.All(f => m_txDataProcessed.Contains(f)))
                                break;
                        }

                        var rxData = kvp.Value.Dequeue();
                        var rx = m_rxCaas.First(caa => caa.Identifier == rxData.Identifier);
                        // The key names the transmitter-receiver pair for the sweep log.
                        var key = $"{m_caa.Identifier}-{rx.Identifier}";

                        // Apply forward power normalization if forward power data is available
                        // Note the temporary results during sweep won't be normalized properly.
                        //      There is no way to know the min/max x-values before the sweep is completed
                        // Measurements are messed up at the edges of each x-value
                        if (rxData.CalibratedValues.Count > 0)
                        {
                            // A single shared flag tracks the open log, so it is opened for the
                            // first pair that reports calibrated values and cleared at the next
                            // complete item.
                            if (!m_sweepLogOpened)
                            {
                                OpenSweepLog(key);
                                m_sweepLogOpened = true;
                            }

                            if (rxData.TimeMode)
                            {
                                // Each receiver resumes from its own position in m_forwardPower.
                                int rxTimeIndex;
                                // A receiver seen for the first time starts at position 0, because
                                // TryGetValue leaves the default.
                                m_rxTimeIndex.TryGetValue(rxData.Identifier, out rxTimeIndex);
                                m_timeIndex = rxTimeIndex;
                            }
                            var i = 0;
                            var xData = rxData.TimeMode ? rxData.Times_ms : rxData.Frequencies_kHz;
                            foreach (var x in xData)
                            {
                                var y = rxData.TimeMode ? rxData.Frequencies_kHz[0] : x;
                                double? power = null;
                                if (rxData.TimeMode)
                                {
                                    // Time mode pairs samples with forward power by position in
                                    // m_forwardPower rather than by key; samples past the stored
                                    // entries get no correction and do not advance the position.
                                    if (m_timeIndex < m_forwardPower.Count)
                                    {
                                        power = m_forwardPower.ElementAt(m_timeIndex).Value;
                                        if (power != null)
                                        {
                                            rxData.CalibratedValues[i][0] -= power.Value;
                                        }
                                        m_timeIndex++;
                                    }
                                }
                                else
                                {
                                    // Frequency mode looks up the exact frequency: a calibrated
                                    // -20 at 1000 kHz with forward power 5 dBm becomes -25, while
                                    // a missing or null power leaves the value unchanged and logs
                                    // a null power.
                                    if (m_forwardPower.ContainsKey(x) && m_forwardPower[x] != null)
                                    {
                                        power = (double)m_forwardPower[x];
                                        rxData.CalibratedValues[i][0] -= power.Value;
                                    }
                                }

                                // Log measurements
                                LogMeasurement(key, y, rxData.RawValues[i][0], rxData.CalibratedValues[i][0], power);

                                if (!rxData.TimeMode)
                                {
                                    // Frequency mode marks the item out of sync if the transmitter
                                    // point at the same frequency was.
                                    rxData.OutOfSync |= m_txDataOutOfSync[x];
                                }

                                ++i;
                            }
                            if (rxData.TimeMode)
                            {
                                // Saves this receiver's position, takes on the out-of-sync state
                                // of transmitter points before its last time, then drops those
                                // points and flags so later checks see only newer ones.
                                m_rxTimeIndex[rxData.Identifier] = m_timeIndex;
                                rxData.OutOfSync |= m_txDataOutOfSync.Any(a => a.Key < xData.Max() && a.Value);
                                m_txDataProcessed.RemoveAll(x => x < xData.Max());
                                var toRemove = m_txDataOutOfSync.Keys.Where(r => r < xData.Max()).ToList();
                                foreach (var key1 in toRemove)
                                {
                                    m_txDataOutOfSync.Remove(key1);
                                }
                            }
                        }

                        // A complete item closes the log for this pair's key and clears the shared
                        // flag.
                        if (rxData.Complete)
                        {
                            CloseSweepLog(key);
                            m_sweepLogOpened = false;
                        }

                        // If out of sync, ignore
                        if (!rxData.OutOfSync)
                        {
                            FireResult(rxData, obs);
                        }
                        else
                        {
                            // Dropped items raise m_outOfSyncCount, which lengthens the start
                            // offset of the next Sweep.
                            m_outOfSyncCount++;
                        }
                    }
                }

                // Completing after the synchronous work lets SelectMany flatten each call into
                // zero or more results, and nothing remains to dispose.
                obs.OnCompleted();
                return Disposable.Empty;
                });
        }
        #endregion
    }
}
