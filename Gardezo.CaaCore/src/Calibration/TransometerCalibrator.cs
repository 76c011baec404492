/*
 * Calibrates transmission between the two units held in Caa0 and Caa1. It first makes sure the
 * clocks of a wider set of units are synced and that the pair agrees within a tolerance. It then
 * runs a filter alignment and a normalisation sweep in each direction, measures how far the clocks
 * drifted during the sweeps, stores opposite-signed drift rates, adjusts Caa0's timer and writes
 * each unit's calibration file. Progress from each step is rescaled into one overall percentage
 * through two shared fields that mark the current step's window. The outcome is reported through
 * the Success, Cancelled or Error events, and State always returns to Stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using Gardezo.CaaCommon;
using Gardezo.Platform;

namespace Gardezo.CaaCore.Calibration
{
    public class TransometerCalibrator
    {
        private TransometerCalState m_state = TransometerCalState.Stopped;

        public event EventHandler<Gardezo.Platform.EventArgs<TransometerCalState>>? StateChanged;
        public event EventHandler<ProgressEventArgs>? Progress;
        public event EventHandler<ExceptionEventArgs>? Error;
        public event EventHandler? Success;
        public event EventHandler? Cancelled;

        public Caa? Caa0 { get; set; }
        public Caa? Caa1 { get; set; }

        /// <summary>
        /// CalibrateAsync does not check this itself; with either unit null, the first dereference
        /// throws and is reported through the Error event.
        /// </summary>
        public bool CanCalibrate => Caa0 != null && Caa1 != null;
        /// <summary>
        /// Each unit's calibration file sits in the calibration folder, named by its identifier
        /// with a ".ktc" extension.
        /// </summary>
        public static string GetFileName(Caa caa)
        {
            return Path.Combine(CaaResources.CALIBRATION_PATH, caa.Identifier + ".ktc");
        }

        /// <summary>
        /// Start and end of the current step's percentage window, which FireProgress uses to map a
        /// step's own progress onto 0–100.
        /// </summary>
        private int m_totalProgress_pc;
        private int m_nextProgress_pc;

        /// <summary>
        /// Exceptions do not reach the caller. TaskCanceledException raises Cancelled, and any
        /// other exception raises Error.
        /// </summary>
        public async Task CalibrateAsync(CancellationToken cancellationToken, List<Caa>? syncCaas = null)
        {
            var driftCompensationStopped = false;
            try
            {
                // With no list given, every connected IIva unit known to CaaManager is synced. A
                // given list must hold only IIva units, otherwise the ArgumentException is
                // reported through Error.
                if (syncCaas == null)
                {
                    syncCaas = CaaManager.Caas.Values.Where(caa => caa != null && caa.IsConnected && caa is Iva.IIva).ToList();
                }
                else if (!syncCaas.All(caa => caa is Iva.IIva))
                {
                    throw new ArgumentException("Only iVA's support transmission mode.");
                }

                var initialStartTime = DateTime.Now;
                var startTime = DateTime.Now;
                // Drift compensation stays off while the clocks are measured. It is restarted
                // after the drift values and timer adjustment are applied, or, if it was running,
                // when the calibration fails or is cancelled.
                driftCompensationStopped = Syncer.DriftCompensating;
                Syncer.StopDriftCompensation();
                var syncError_ms = -1.0;
                var syncOk = true;
                // This is not cleared between attempts, so if any verification threw, that
                // exception is rethrown in preference to the clock-error message.
                Exception? lastException = null;
                var caasToSync = new List<Caa> { Caa0!, Caa1! };
                // Up to three attempts. On a pass where the previous verification succeeded, both
                // units' sync GUIDs are compared with the Syncer's, and a full resync runs only on
                // a mismatch. After a failed verification, the next pass resyncs unconditionally.
                for (var i = 0; i < 3; ++i)
                {
                    var needsSync = !syncOk;
                    if (!needsSync)
                    {
                        var guid = await Caa0!.GetSyncGuidAsync();
                        if (guid != Syncer.SyncGuid)
                        {
                            needsSync = true;
                        }
                        else
                        {
                            guid = await Caa1!.GetSyncGuidAsync();
                            if (guid != Syncer.SyncGuid)
                            {
                                needsSync = true;
                            }
                        }
                    }

                    if (needsSync)
                    {
                        State = TransometerCalState.Syncing;
                        m_totalProgress_pc = 0;
                        m_nextProgress_pc = 5;
                        FireProgress(new ProgressEventArgs(0, 1, ""));
                        // The resync covers the whole syncCaas set, while verification below
                        // checks only the calibrated pair.
                        await Syncer.SyncAsync(syncCaas!, cancellationToken, 10);
                        syncOk = true;
                    }
                        
                    State = TransometerCalState.VerifyingSync;
                    m_totalProgress_pc = 5;
                    m_nextProgress_pc = 10;
                    FireProgress(new ProgressEventArgs(0, 1, ""));

                    try
                    {
                        // startTime is reset after each successful verification, so the drift
                        // period later runs from the last verification. The tolerance is 5 ms
                        // under fast sync and 15 ms otherwise; for example, an 8 ms error passes
                        // only without fast sync.
                        syncError_ms = await Syncer.VerifyAsync(caasToSync, cancellationToken, 1600, 1e6);
                        startTime = DateTime.Now;
                        if (Math.Abs(syncError_ms) > (Syncer.FastSync ? 5.0 : 15.0))
                        {
                            syncOk = false;
                        }

                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        syncOk = false;
                    }
                    // A verification interrupted by cancellation is swallowed by the catch above,
                    // so this check is what turns it into a cancellation.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    if (syncOk)
                    {
                        break;
                    }
                }

                if (!syncOk)
                {
                    if (lastException != null)
                    {
                        throw lastException;
                    }
                    else 
                    {
                        throw new CaaException($"Clock sync failed. Clock error is {syncError_ms} ms.");
                    }
                }

                State = TransometerCalState.Calibrating;
                m_totalProgress_pc = 10;
                m_nextProgress_pc = 20;
                // The alignment uses Caa0's reflectometer ADC setting. DefaultIfEmpty keeps the
                // await from throwing when the observable completes with no elements.
                await new FilterAlignment(Caa0!, Caa1!).Start(Caa0!.Configuration.Reflectometer.ADC, null, cancellationToken).DefaultIfEmpty();
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                // Progress windows: 10–20 alignment, 20–55 sweep from Caa0 to Caa1, 55–90 the
                // reverse sweep, 90–99 final verification, 99–100 file writing.
                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 55;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                await NormalisationSweepAsync(Caa0!, Caa1!, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 90;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                await NormalisationSweepAsync(Caa1!, Caa0!, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 99;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                var syncErrorAfter_ms = await Syncer.VerifyAsync(caasToSync, cancellationToken, 1600, 1e6);
                // Drift rate is the change in clock error over the elapsed minutes. For example,
                // an error of 2 ms before and 5 ms after, over 1.5 minutes, gives 2 ms/min.
                var syncErrorDelta_ms = syncErrorAfter_ms - syncError_ms;
                var timePeriod_min = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks).TotalMinutes;
                var driftRate_ms_min = (float) (syncErrorDelta_ms / timePeriod_min);
                Console.WriteLine("{0}, {1}, {2}ms/min", syncErrorDelta_ms, timePeriod_min, driftRate_ms_min);

                // Each unit stores the drift for the other as receiver, with Caa0 holding the
                // negated rate.
                Caa0!.TransometerCalibration.GetOrAddReceiver(Caa1!.Identifier).Drift_ms_min = -driftRate_ms_min;
                Caa1!.TransometerCalibration.GetOrAddReceiver(Caa0!.Identifier).Drift_ms_min = driftRate_ms_min;
                // The timer correction is the remaining error times -10, so a 5 ms error gives
                // -50.
                await Caa0!.SyncAdjustTimerAsync((int) Math.Round(-syncErrorAfter_ms * 10));
                Syncer.StartDriftCompensation();
                // Clearing the flag stops the finally block from restarting drift compensation a
                // second time.
                driftCompensationStopped = false;

                m_totalProgress_pc = m_nextProgress_pc;
                m_nextProgress_pc = 100;
                FireProgress(new ProgressEventArgs(0, 1, ""));
                
                // Files are written only after the drift values are set. A write failure is
                // reported through Error even though drift compensation is already running again.
                Caa0.TransometerCalibration.Write(GetFileName(Caa0));
                Caa1.TransometerCalibration.Write(GetFileName(Caa1));

                m_totalProgress_pc = 100;
                FireProgress(new ProgressEventArgs(0, 1, ""));

                FireSuccess();
            }
            catch (TaskCanceledException)
            {
                // Resetting the base means the closing progress report in finally starts at 0
                // rather than at the step that was cancelled.
                m_totalProgress_pc = 0;
                FireCancelled();
            }
            catch (Exception ex)
            {
                FireError(new ExceptionEventArgs(ex));
            }
            finally
            {
                // Drift compensation is restarted only if it was running when calibration began
                // and has not yet been restarted.
                if (driftCompensationStopped)
                {
                    Syncer.StartDriftCompensation();
                }
                State = TransometerCalState.Stopped;
                FireProgress(new ProgressEventArgs(0, 1, ""));
            }
        }

        /// <summary>
        /// Sweeps from tx to rx and stores the calibrated points in tx's calibration entry for rx.
        /// Existing points are cleared before the sweep. On any failure they are restored and the
        /// exception is rethrown.
        /// </summary>
        public async Task NormalisationSweepAsync(Caa tx, Caa rx, CancellationToken cancellationToken)
        {
            var rxData = tx.TransometerCalibration.GetOrAddReceiver(rx.Identifier);
            var oldPoints = rxData.Points;

            try
            {
                if (oldPoints.Count > 0)
                {
                    rxData.Points = new SortedList<double, double>();
                    rxData.Validate();
                }
                var sweepRange_kHz = tx.Configuration.Transometer.CalRange_kHz;
                tx.Transometer.SetupMeasurementSweep(false, sweepRange_kHz, new List<Caa> { rx }, 0);

                var points = new SortedList<double, double>();
                // Each sweep event merges its calibrated results into points by key, so a repeated
                // key keeps the latest value. Progress reports the last key against the sweep
                // range, and FireProgress rescales that into the current window.
                await tx.Transometer.Sweep(cancellationToken).Do(e =>
                {
                    if (e.CalibratedResults.Count > 0)
                    {
                        foreach (var kvp in e.CalibratedResults)
                        {
                            points[kvp.Key] = kvp.Value;
                        }
                        FireProgress(new ProgressEventArgs(e.CalibratedResults.Keys.Last(),
                            e.SweepRange_kHz.Start, e.SweepRange_kHz.End, ""));
                    }
                }).DefaultIfEmpty();

                rxData.CalDate = DateTime.UtcNow;
                // If either temperature is missing, Value throws InvalidOperationException, which
                // restores the old points.
                rxData.TxCalTemperature = tx.Info.ReceiverTemp_C!.Value;
                rxData.RxCalTemperature = rx.Info.ReceiverTemp_C!.Value;
                rxData.Points = points;
                rxData.Validate();
            }
            catch (Exception)
            {
                rxData.Points = oldPoints;
                rxData.Validate();

                throw;
            }
        }

        public TransometerCalState State
        {
            get
            {
                return m_state;
            }

            private set
            {
                // Setting the same state again raises no StateChanged event.
                if (value != m_state)
                {
                    m_state = value;
                    StateChanged?.Invoke(this, new Gardezo.Platform.EventArgs<TransometerCalState>(m_state));
                }
            }
        }

        /// <summary>
        /// For example, in the 20–55 window a step at 40% maps to 20 + 40 × 0.35 = 34%. The
        /// caller's text is replaced by the current state's name.
        /// </summary>
        private void FireProgress(ProgressEventArgs e)
        {
            var range = m_nextProgress_pc - m_totalProgress_pc;
            var fraction = range / 100.0;
            var progress_pc = m_totalProgress_pc + e.Percentage * fraction;

            Progress?.Invoke(this, new ProgressEventArgs(progress_pc, 100,
                State.ToString()));
        }

        private void FireError(ExceptionEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        private void FireSuccess()
        {
            Success?.Invoke(this, EventArgs.Empty);
        }

        private void FireCancelled()
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
