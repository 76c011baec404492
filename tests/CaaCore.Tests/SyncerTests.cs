/*
 * Exercises the static Syncer against two SimulatedAnalyser devices. One test runs a full sync and
 * then drift compensation, and checks the simulated timers, sync ids and tick adjustments. The
 * other passes a token that is already cancelled. Syncer keeps its SyncGuid and its
 * drift-compensation loop in static state, so each test stops compensation and disconnects both
 * devices in finally.
 */
using System.Diagnostics;
using Gardezo.CaaCore;

namespace CaaCore.Tests;

public class SyncerTests
{
    [Fact]
    public async Task SyncAlignsTheTimersAndDriftCompensationCorrectsTheReceiverClock()
    {
        var a = new SimulatedAnalyser();
        var b = new SimulatedAnalyser();
        var caaA = await a.ConnectAsync();
        var caaB = await b.ConnectAsync();
        try
        {
            // As the transometer calibration stores it: B drifts 600 ms/min against A.
            caaA.TransometerCalibration.GetOrAddReceiver(caaB.Identifier).Drift_ms_min = -600;
            caaB.TransometerCalibration.GetOrAddReceiver(caaA.Identifier).Drift_ms_min = 600;

            // The sync logs each reading with the serial number; a set number is cached.
            await caaA.SetSerialNumberAsync("A");
            await caaB.SetSerialNumberAsync("B");

            var sinceSync = Stopwatch.StartNew();
            // WaitAsync turns a hung sync into a failure after 60 s instead of blocking the test
            // run.
            await Syncer.SyncAsync(new List<Caa> { caaA, caaB }, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));
            Assert.NotNull(Syncer.SyncGuid);
            Assert.Equal(Syncer.SyncGuid.Value.ToByteArray(), a.Device.SyncGuid);
            Assert.Equal(Syncer.SyncGuid.Value.ToByteArray(), b.Device.SyncGuid);
            // Both timers now follow the same reference within the slow-sync accuracy, plus the
            // time between the two reads.
            var reading = Stopwatch.StartNew();
            uint timerA = await caaA.SyncGetTimerAsync(), timerB = await caaB.SyncGetTimerAsync();
            // The tick difference times IVA_MS_PER_TICK gives milliseconds; the cast to long keeps
            // the subtraction of two uint values from wrapping when timerB is larger.
            Assert.InRange(Math.Abs((long)timerA - timerB) * Syncer.IVA_MS_PER_TICK, 0, 20 + reading.Elapsed.TotalMilliseconds);

            // Clearing the recorded adjustments makes the sums below count only what drift
            // compensation applies.
            a.Device.Adjustments.Clear();
            b.Device.Adjustments.Clear();
            // The half-second wait lets at least 500 ms of drift build up since the sync, which at
            // 0.1 tick per ms is the 50 ticks behind the lower bound of 49.
            await Task.Delay(500);
            Syncer.StartDriftCompensation();
            var wait = Stopwatch.StartNew();
            while (b.Device.Adjustments.IsEmpty && wait.ElapsedMilliseconds < 5000) await Task.Delay(10);
            Syncer.StopDriftCompensation();
            double elapsed_ms = sinceSync.Elapsed.TotalMilliseconds;

            // 600 ms/min is 0.1 tick per millisecond since the sync; the master (A) is not moved.
            Assert.Empty(a.Device.Adjustments);
            // Example: if 700 ms have passed since the sync, the total must lie between 49 and 71
            // ticks; the extra tick on each side covers rounding.
            Assert.InRange(b.Device.Adjustments.Sum(), 49, elapsed_ms * 0.1 + 1);
        }
        finally
        {
            Syncer.StopDriftCompensation();
            await caaA.DisconnectAsync();
            await caaB.DisconnectAsync();
        }
    }

    [Fact]
    public async Task SyncCancelledBeforeItStartsLeavesTheDevicesUnsynced()
    {
        var a = new SimulatedAnalyser();
        var b = new SimulatedAnalyser();
        var caaA = await a.ConnectAsync();
        var caaB = await b.ConnectAsync();
        try
        {
            // The token is cancelled before the call; the test expects SyncAsync to return without
            // throwing and without writing a sync id to either device.
            await Syncer.SyncAsync(new List<Caa> { caaA, caaB }, new CancellationToken(true)).WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(Guid.Empty.ToByteArray(), a.Device.SyncGuid);
            Assert.Equal(Guid.Empty.ToByteArray(), b.Device.SyncGuid);
        }
        finally
        {
            await caaA.DisconnectAsync();
            await caaB.DisconnectAsync();
        }
    }
}
