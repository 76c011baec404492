/*
 * Synchronizes the tick timers of a set of iVA devices and keeps them aligned afterwards.
 * SyncAsync picks a method by connection type: a device-side Bluetooth sync, or a stopwatch
 * reference sync with a fast or slow accuracy target. It retries that method, then stamps a shared
 * sync GUID on every device and records one Clock per device along with the sync time. A one-shot
 * timer, rearmed at the end of every SyncAsync, later stops drift compensation and discards that
 * state. StartDriftCompensation needs the recorded clocks: once a minute it builds a graph of
 * measured drift between devices, picks a master per connected group and trims every other clock
 * by the drift accumulated since the sync. VerifyAsync measures the clock error between two
 * devices from the tick counts a transmitter and a receiver report, and the shared m_syncing flag
 * keeps it from starting while another sync or verify is running.
 */
using Gardezo.Platform.ProtoMan;
using QuikGraph;
using QuikGraph.Algorithms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.CaaCore
{
    public class Syncer
    {
        /// <summary>
        /// Raised with a null sender after every SyncAsync, whether it succeeded or not, and again
        /// when the sync timeout expires.
        /// </summary>
        public static event EventHandler Synced;

        public const double IVA_MS_PER_TICK = 0.1;	// Each clock tick on an iVA is 0.1ms
        public const double SYNC_ADJUSTMENT_FACTOR = 0.7;	// damping factor for sync adjustments

        public const double SYNC_TARGET_ACCURACY_FAST_ms = 0.5; // Desired accuracy for fast timer synchronization with raw usb device
        public const double SYNC_TARGET_ACCURACY_SLOW_ms = 1;	// Desired accuracy for slow timer synchronization with over SAM4L and slow USB devices
        public const double SYNC_OK_ACCURACY_FAST_ms = 5;	// Minimum required (measured) clock accuracy for fast timer synchronization
        public const double SYNC_OK_ACCURACY_SLOW_ms = 15;	// Minimum required (measured) clock accuracy for slow timer synchronization
        public const double SYNC_VERIFY_TIMEOUT_ms = 10000;	// Timeout for sync verify
        public const double INITIAL_POINT_DELAY_FAST_ms = 15;	// Required inter-point delay after sync 
        public const double INITIAL_POINT_DELAY_SLOW_ms = 30;	// Required inter-point delay after sync attempt using slow special script 
        public const double POINT_DELAY_INCREASE_ms_h = 5;	// Amount by which to increase the inter-point every hour after timers are synchronized

        /// <summary>
        /// Minutes after the end of a SyncAsync before the timeout timer discards the sync; the
        /// default of 10 gives 600000 ms.
        /// </summary>
        public static double SyncTimeout_min { get; set; } = 10;
        private static CancellationTokenSource m_driftCts;
        private static Task m_driftTask;
        /// <summary>
        /// Environment.TickCount at the last successful sync; PointDelay_ms and drift compensation
        /// measure elapsed time from it.
        /// </summary>
        private static int m_syncTickCount;
        /// <summary>
        /// Keyed by device identifier; filled only after a successful sync and set to null when the
        /// timeout fires.
        /// </summary>
        private static Dictionary<string, Clock> m_clocks;
        private static Timer m_timeoutTimer;
        /// <summary>
        /// Set while SyncAsync or VerifyAsync runs, but only VerifyAsync checks it.
        /// </summary>
        private static bool m_syncing;

        /// <summary>
        /// Tracks one synced device; Adjustment_ms is the total correction that drift compensation
        /// has already applied since the sync.
        /// </summary>
        private class Clock
        {
            public Clock(Caa caa)
            {
                Caa = caa;
            }

            public Caa Caa { get; set; }
            public double Adjustment_ms { get; set; }
        }

        /// <summary>
        /// Candidate sync tree for one weakly connected component. Master is the reference,
        /// Drift_ms_min holds each other clock's summed drift rate along its path from Master, and
        /// EdgeCount totals those path lengths.
        /// </summary>
        private class ClockGroup
        {
            public int Component { get; set; }
            public Clock Master { get; set; }
            public Dictionary<Clock, double> Drift_ms_min { get; set; } = new Dictionary<Clock, double>();
            public int EdgeCount { get; set; }
        }

        static Syncer()
        {
            m_syncing = false;
            // The single-argument Timer constructor creates the timer disabled, so it fires only
            // after SyncAsync arms it. When it fires, the sync is dropped: drift compensation
            // stops, the GUID and clocks are cleared, and Synced is raised.
            m_timeoutTimer = new Timer(_ =>
            {
                StopDriftCompensation();
                SyncGuid = null;
                m_clocks = null;
                Synced?.Invoke(null, EventArgs.Empty);
            });
        }

        public static Guid? SyncGuid { get; private set; }
        public static bool FastSync { get; private set; }
        /// <summary>
        /// Delay to leave between points, growing by 5 ms per hour since the sync: a fast sync two
        /// hours ago gives 15 + 2 × 5 = 25 ms.
        /// </summary>
        public static double PointDelay_ms
        {
            get
            {
                var initDelay_ms = FastSync ? INITIAL_POINT_DELAY_FAST_ms : INITIAL_POINT_DELAY_SLOW_ms;
                var elapsed_h = (Environment.TickCount - m_syncTickCount) / 1000.0 / 60 / 60;
                return initDelay_ms + elapsed_h * POINT_DELAY_INCREASE_ms_h;
            }
        }

        /// <summary>
        /// A list with any non-iVA device throws before any state changes. Polling is stopped on
        /// every device for the whole sync and restarted in the finally block. That block also
        /// rearms the timeout timer and raises Synced, even when the sync fails or is cancelled.
        /// </summary>
        public static async Task SyncAsync(List<Caa> caas, CancellationToken cancellationToken, int maxAttempts = 10)
        {
            if (!caas.All(caa => caa is Iva.IIva))
                throw new ArgumentException("Only iVA's support transmission mode.");

            m_syncing = true;

            foreach (var caa in caas)
                caa.StopPolling();

            try
            {
                m_clocks = new Dictionary<string, Clock>();
                SyncGuid = Guid.NewGuid();

                // Every device's GUID is cleared before the attempts, so no device reports the new
                // GUID until the sync has succeeded.
                foreach (var caa in caas)
                {
                    await caa.SetSyncGuidAsync(Guid.Empty);
                }

                // An all-Bluetooth list syncs on the devices in parallel. An all-USB list uses the
                // fast reference target of 0.5 ms, and any other mix uses the slow target of 1 ms.
                if (caas.All(caa => caa.Connection.Type == ConnectionType.Bluetooth))
                {
                    FastSync = true;
                    // A failed attempt is retried until attempt maxAttempts, whose exception is
                    // rethrown; cancellation ends the loop without an error.
                    for (int syncAttempt = 1; !cancellationToken.IsCancellationRequested; syncAttempt++)
                    {
                        try
                        {
                            await Task.WhenAll(caas.Select(x => x.BluetoothSyncAsync()));
                            break;
                        }
                        catch (Exception)
                        {
                            if (syncAttempt == maxAttempts)
                                throw;
                        }
                    }
                }
                else if (caas.All(caa => caa.Connection.Type == ConnectionType.Usb))
                {
                    FastSync = true;
                    for (int syncAttempt = 1; !cancellationToken.IsCancellationRequested; syncAttempt++)
                    {
                        try
                        {
                            await ReferenceSyncAsync(SYNC_TARGET_ACCURACY_FAST_ms, SYNC_ADJUSTMENT_FACTOR, caas, cancellationToken);
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation during a reference sync returns at once, and the
                            // finally block still runs.
                            return;
                        }
                        catch (Exception)
                        {
                            if (syncAttempt == maxAttempts)
                                throw;
                        }
                    }
                }
                else
                {
                    FastSync = false;
                    for (int syncAttempt = 1; !cancellationToken.IsCancellationRequested; syncAttempt++)
                    {
                        try
                        {
                            await ReferenceSyncAsync(SYNC_TARGET_ACCURACY_SLOW_ms, SYNC_ADJUSTMENT_FACTOR, caas, cancellationToken);
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (Exception)
                        {
                            if (syncAttempt == maxAttempts)
                                throw;
                        }
                    }
                }

                // A loop left by cancellation has not synced, so the devices keep the empty id.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // The sync time is recorded before the GUIDs are written, then every device is
                // registered; two devices with the same Identifier make Dictionary.Add throw.
                m_syncTickCount = Environment.TickCount;
                foreach (var caa in caas)
                {
                    await caa.SetSyncGuidAsync(SyncGuid.Value);
                    m_clocks.Add(caa.Identifier, new Clock(caa));
                }
            }
            finally
            {
                m_timeoutTimer.Change((int)(SyncTimeout_min * 60 * 1000), -1);
                Synced?.Invoke(null, EventArgs.Empty);
                m_syncing = false;

                foreach (var caa in caas)
                    caa.StartPolling();
            }
        }

        /// <summary>
        /// Aligns each device's timer with one shared stopwatch, handling all devices in parallel.
        /// The USB latency timer is set to 1 during the exchange and back to 16 afterwards, even on
        /// failure. If any device fails, the whole call throws.
        /// </summary>
        public static async Task ReferenceSyncAsync(double targetAccuracy_ms, double adjustmentFactor, List<Caa> caas, CancellationToken cancellationToken)
        {
            if (!caas.All(caa => caa is Iva.IIva))
                throw new ArgumentException("Only iVA's support transmission mode.");

            var referenceClock = Stopwatch.StartNew();

            await Task.WhenAll(caas.Select(caa =>
                    Task.Run(async () =>
                    {
                        int okCount = 0;
                        caa.SetUSBLatencyTimer(1);
                        try
                        {
                            var tripClock = new Stopwatch();
                            // Seeds the device timer with the reference time in ticks: 2500 ms
                            // elapsed gives about 25000 ticks.
                            await caa.SyncSetTimerAsync((uint)(referenceClock.ElapsedMilliseconds / IVA_MS_PER_TICK));

                            // Runs up to 100 rounds of five readings each. The loop stops early
                            // after three rounds in a row within the target, and any correction
                            // resets that count.
                            for (int i = 0; (i < 100) && (okCount < 3); i++)
                            {
                                var tripTime_ms = new double[5];
                                var error_ms = new double[5];
                                for (int j = 0; j < 5; j++)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    tripClock.Restart();
                                    var ivaTime_ms = await caa.SyncGetTimerAsync() * IVA_MS_PER_TICK;
                                    tripTime_ms[j] = tripClock.ElapsedMilliseconds;
                                    // The device is assumed to read its timer halfway through the
                                    // round trip. With a reference of 1000 ms, a device time of
                                    // 996 ms and a 4 ms trip, the error is 1000 − (996 + 2) = 2
                                    // ms. Trip times come from ElapsedMilliseconds, so they are
                                    // whole milliseconds.
                                    error_ms[j] = referenceClock.ElapsedMilliseconds - (ivaTime_ms + tripTime_ms[j] * 0.5);
                                    Console.WriteLine($"{await caa.GetSerialNumberAsync()}\t{error_ms[j]:0.000}\t{tripTime_ms[j]:0.000}");
                                }

                                // Sorting by trip time reorders the errors along with them, so the
                                // average below uses the three readings with the shortest round
                                // trips.
                                Array.Sort(tripTime_ms, error_ms);
                                var avgError_ms = (error_ms[0] + error_ms[1] + error_ms[2]) / 3;     // Discard 2 worst timing outliers

                                if (Math.Abs(avgError_ms) > targetAccuracy_ms)
                                {
                                    okCount = 0;
                                    // Only part of the error is corrected: a 2 ms error is 20
                                    // ticks, and the 0.7 factor applies roughly 14, with the cast
                                    // truncating any fraction.
                                    await caa.SyncAdjustTimerAsync((int)(avgError_ms / IVA_MS_PER_TICK * adjustmentFactor));
                                    Console.WriteLine($"{await caa.GetSerialNumberAsync()} adjusted {avgError_ms * adjustmentFactor:0.000}ms");
                                }
                                else
                                {
                                    okCount++;
                                }
                            }
                        }
                        finally
                        {
                            caa.SetUSBLatencyTimer(16);
                        }

                        // The device did not reach three good rounds in a row within 100 rounds.
                        if (okCount < 3)
                        {
                            throw new CaaException(await caa.GetSerialNumberAsync() + " failed reference sync: Maximum attempts exceeded");
                        }
                    })));
        }

        /// <summary>
        /// The argument and sync-in-progress checks throw directly, before any task exists, because
        /// this method is not async. Polling is stopped here and restarted when the task ends;
        /// caas[0] transmits and caas[1] receives.
        /// </summary>
        public static Task<double> VerifyAsync(List<Caa> caas, CancellationToken cancellationToken, ushort threshold = 1600, double freq_kHz = 1e6)
        {
            if (!caas.All(caa => caa is Iva.IIva))
                throw new ArgumentException("Only iVA's support transmission mode.");

            if (caas.Count != 2)
                throw new CaaException("Can only verify two cable analyzers at a time.");
            if (m_syncing)
                throw new CaaException("Sync in progress.");

            m_syncing = true;

            foreach (var caa in caas)
                caa.StopPolling();

            return Task.Run(async () =>
            {
                try
                {
                    // The receiver is started before the transmitter, whose return value supplies
                    // the transmit tick count for the error below.
                    await caas[1].StartRFSyncAsync(Enums.SyncRole.Receiver, freq_kHz, true, threshold, 0);
                    double txTicks = await caas[0].StartRFSyncAsync(Enums.SyncRole.Transmitter, freq_kHz, true, threshold, 0);
                    var clock = Stopwatch.StartNew();
                    // Polls the receiver every 100 ms while it reports Syncing and gives up after
                    // 10 s; cancellation ends the delay with an exception.
                    while (await caas[1].GetTransometerSyncStateAsync() == Enums.TransometerSyncState.Syncing)
                    {
                        await Task.Delay(100, cancellationToken);
                        if (clock.ElapsedMilliseconds > SYNC_VERIFY_TIMEOUT_ms)
                            throw new Exception("Sync timeout");
                    }
                    double rxTicks = await caas[1].SyncGetRxVerifyCountAsync();
                    // The result is positive when the transmit count is higher: 1000 ticks against
                    // 990 gives 1.0 ms.
                    var error_ms = (txTicks - rxTicks) * IVA_MS_PER_TICK;
                    Console.WriteLine($"Tx:{caas[0].Identifier} - Rx:{caas[1].Identifier} Clock sync error: {error_ms:0.000}ms");
                    return error_ms;
                }
                finally
                {
                    m_syncing = false;

                    foreach (var caa in caas)
                    {
                        caa.StartPolling();
                    }
                }
            });
        }

        public static bool DriftCompensating { get; private set; }

        /// <summary>
        /// Does nothing if compensation is already running. It reads m_clocks, so a SyncAsync must
        /// have succeeded and the timeout must not yet have cleared it.
        /// </summary>
        public static void StartDriftCompensation()
        {
            if (DriftCompensating) return;
            DriftCompensating = true;
            m_driftCts = new CancellationTokenSource();
            m_driftTask = Task.Run(async () =>
            {
                while (DriftCompensating)
                {

                    // The vertices are the synced clocks. Each device adds a directed edge to
                    // every receiver in its transometer calibration that is also synced, tagged
                    // with that receiver's drift rate in ms per minute.
                    var clockGraph = new AdjacencyGraph<Clock, TaggedEdge<Clock, double>>();
                    clockGraph.AddVertexRange(m_clocks.Values);
                    foreach (var sourceClock in m_clocks.Values)
                    {
                        var transometerData = sourceClock.Caa.TransometerCalibration;
                        foreach (var receiver in transometerData.ReceiverList)
                        {
                            if (m_clocks.TryGetValue(receiver, out Clock targetClock))
                            {
                                clockGraph.AddEdge(new TaggedEdge<Clock, double>(sourceClock, targetClock,
                                    transometerData.GetOrAddReceiver(receiver).Drift_ms_min));
                            }
                        }
                    }

                    var components = new Dictionary<Clock, int>();
                    // Clocks linked by edges in either direction share a component number from 0
                    // to componentCount − 1, which indexes clockGroups.
                    var componentCount = clockGraph.WeaklyConnectedComponents<Clock, TaggedEdge<Clock, double>>(components);
                    var clockGroups = new ClockGroup[componentCount];

                    foreach (var sourceClock in m_clocks.Values)
                    {
                        var clockGroup = new ClockGroup
                        {
                            Component = components[sourceClock],
                            Master = sourceClock
                        };

                        // Find the shortest paths between this clock and all other clocks (could use any metric)
                        var shortestPaths = clockGraph.ShortestPathsDijkstra((e) => 1.0, sourceClock);
                        foreach (var targetClock in m_clocks.Values)
                        {
                            if (targetClock != sourceClock && components[targetClock] == clockGroup.Component)
                            {
                                shortestPaths(targetClock, out IEnumerable<TaggedEdge<Clock, double>> path);

                                // Drift adds up along a path: with A as master, a clock C reached
                                // through B gets the A→B drift plus the B→C drift.
                                clockGroup.Drift_ms_min[targetClock] = path.Sum((e) => e.Tag);
                                clockGroup.EdgeCount += path.Count();
                            }
                        }

                        // Each clock is tried as master, and for each component the one with the
                        // smallest total path length wins; on a tie the first one tried is kept.
                        if (clockGroups[clockGroup.Component] == null || clockGroups[clockGroup.Component].EdgeCount > clockGroup.EdgeCount)
                        {
                            clockGroups[clockGroup.Component] = clockGroup;
                        }
                    }

                    foreach (var clockGroup in clockGroups)
                    {
                        // The master is not a key in Drift_ms_min, so it is never adjusted and the
                        // rest of its group follows it; a component with a single clock adjusts
                        // nothing.
                        foreach (var clock in clockGroup.Drift_ms_min)
                        {
                            // A disconnected clock is skipped, and because the correction target
                            // is cumulative it catches up once it reconnects.
                            if (clock.Key.Caa.IsConnected)
                            {
                                var timespan_min = (Environment.TickCount - m_syncTickCount) / 1000.0 / 60;
                                // The correction due is the drift rate times the minutes since
                                // sync, less what was already applied. At 0.02 ms/min after 30 min
                                // that is 0.6 ms; with 0.4 ms already applied, 0.2 ms or 2 ticks
                                // remains.
                                var adjustment_ms = (clock.Value * timespan_min) - clock.Key.Adjustment_ms;
                                Console.WriteLine($"{DateTime.Now}\t{clock.Key.Caa.Identifier} calculated clock ajustment: {adjustment_ms:0.00}ms");
                                var adjustment_count = (int)Math.Round(adjustment_ms / IVA_MS_PER_TICK);
                                if (adjustment_count != 0)
                                {
                                    // Recording the rounded amount carries the rounding remainder
                                    // into the next cycle; a failed adjustment records nothing and
                                    // is retried then.
                                    adjustment_ms = adjustment_count * IVA_MS_PER_TICK;
                                    try
                                    {
                                        await clock.Key.Caa.SyncAdjustTimerAsync(-adjustment_count);
                                        clock.Key.Adjustment_ms += adjustment_ms;
                                        Console.WriteLine($"{DateTime.Now}\t{clock.Key.Caa.Identifier} actual clock adjustment: {adjustment_ms:0.00}ms");
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine($"{DateTime.Now}\t{clock.Key.Caa.Identifier} drift compensation error: {ex}");
                                    }
                                }
                            }
                        }
                    }

                    // StopDriftCompensation cancels this delay, which ends the task with an
                    // exception.
                    await Task.Delay(TimeSpan.FromSeconds(60), m_driftCts.Token);
                }
            });
        }

        /// <summary>
        /// Does nothing if compensation is not running; otherwise it clears the flag, cancels the
        /// wait and blocks until the loop task ends. The cancellation surfaces from Wait as an
        /// exception, which is caught and written to the console.
        /// </summary>
        public static void StopDriftCompensation()
        {
            if (!DriftCompensating) return;
            DriftCompensating = false;
            m_driftCts.Cancel();
            try
            {
                m_driftTask.Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Drift compensation error: {ex}");
            }
        }
    }
}
