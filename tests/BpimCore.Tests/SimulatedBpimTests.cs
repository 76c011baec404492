/*
 * Runs Bpim over a SimulatedTransceiver and a SimulatedFrontEnd loaded from the same shipped
 * configuration, so port switching, transmitter control and PIM sweeps can be checked without
 * hardware. Tests that need live data start the transceiver and stop it in a finally block. Sweep
 * results arrive on the sweeper's Result event while the test thread waits, so the handlers lock
 * their lists and signal a wait handle. The test waits on that handle with a timeout.
 */
using Gardezo.BpimCore;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace BpimCore.Tests;

/// <summary>
/// A Bpim over the simulated transceiver and front end, built from a configuration that ships
/// with the back end (as its simulated SIM_… instruments are).
/// </summary>
public class SimulatedBpimTests
{
    /// <summary>
    /// Both simulated parts read the same file, so the front-end bands and the transceiver settings
    /// describe one instrument. Only the transceiver gets the appData folder.
    /// </summary>
    private static (Bpim bpim, SimulatedTransceiver tr, SimulatedFrontEnd fe) Create(string appData, string configuration)
    {
        string file = Shipped.Core(configuration);
        var tr = new SimulatedTransceiver("SIM1800F", file, null, appData);
        var fe = new SimulatedFrontEnd("SIM1800F", file);
        return (new Bpim(tr, fe), tr, fe);
    }

    [Fact]
    public void EverySimulatedInstrumentOfTheBackEndBuildsFromItsShippedFile()
    {
        using var appData = new TempFolder();
        // The ConfigurationFile names of the back end's simulated devices.
        foreach (string file in new[] { "iBA-0703A-1.xml", "iBA-0901B-1.xml", "iBA-1800A-1.xml", "iBA-1800C-1.xml", "iBA-1800F.xml", "iBA-1921B-1.xml", "iBA-3501D-1.xml" })
        {
            var (bpim, tr, fe) = Create(appData.Path, file);
            // The model is the expected prefix: each file name begins with its model, for example
            // iBA-0703A before -1.xml.
            Assert.StartsWith(bpim.Model, file);
            Assert.NotNull(tr.Calibration);
            Assert.NotEmpty(fe.Configuration.TxBands);
            // Every receive band must carry a non-empty frequency range.
            Assert.All(fe.Configuration.RxBands.Values, b => Assert.False(Range.IsNullOrEmpty(b.FrequencyRange_kHz)));
            Assert.NotEmpty(fe.Configuration.Products);
        }
    }

    [Fact]
    public void PortsTonesAndPowerReachTheSimulatedInstrument()
    {
        using var appData = new TempFolder();
        var (bpim, tr, fe) = Create(appData.Path, "iBA-1800F.xml");
        tr.Start();
        try
        {
            Assert.Equal("iBA-1800F", bpim.Model);
            Assert.Equal(new[] { FrontPort.Port1, FrontPort.Port2 }, fe.Configuration.RxBands["1800"].Ports);
            Assert.Contains(Product.ByName("IM3L"), fe.Configuration.Products);

            // The power target is set on Tx1 before its tone is turned on, and DutPower_dBm is
            // then expected to report the 40 dBm target.
            tr.Tx[TransmitterID.Tx1].SetTargetPower(40.0, 0.5);
            bpim.SetTxOn(TransmitterID.Tx1, true);
            bpim.SetTxOn(TransmitterID.Tx2, true);
            Assert.True(tr.RfOn);
            Assert.Equal(40.0, tr.Tx[TransmitterID.Tx1].DutPower_dBm);

            // Moving the ports turns the tones off while switching, then back to what was asked.
            bpim.SetPorts(FrontPort.Port2, FrontPort.Port2, fe.RxSwitch);
            Assert.Equal(FrontPort.Port2, bpim.TxPort);
            Assert.Equal(FrontPort.Port2, bpim.RxPort);
            Assert.Equal(FrontPort.Port2, fe.RxSwitchState[fe.RxSwitch]);
            // Both tones are on again after the switch, as they were before SetPorts.
            Assert.True(tr.Tx[TransmitterID.Tx1].On && tr.Tx[TransmitterID.Tx2].On);

            bpim.SetTxOn(TransmitterID.Tx2, false);
            // Captures the first PimUpdated event after Tx2 is switched off and waits at most five
            // seconds for it. Its measurement point carries the transmitter states at that time.
            var update = new TaskCompletionSource<PimUpdatedEventArgs>();
            tr.PimUpdated += (s, e) => update.TrySetResult(e);
            Assert.True(update.Task.Wait(5000));
            var tx = update.Task.Result.MeasurementPoint.Tx;
            Assert.True(tx[TransmitterID.Tx1].On);
            Assert.False(tx[TransmitterID.Tx2].On);
            Assert.Equal(40.0, tx[TransmitterID.Tx1].PowerSetPoint_dBm);
        }
        finally
        {
            tr.Stop();
        }
    }

    [Fact]
    public void PimSweepProducesOnePointPerStep()
    {
        using var appData = new TempFolder();
        var (bpim, tr, fe) = Create(appData.Path, "iBA-1800F.xml");
        tr.Start();
        try
        {
            var band = fe.Configuration.RxBands["1800"];
            var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.Port1, FrontPort.Port1, band.Switch);
            // Tx1 swept 1805-1809 MHz against Tx2 at 1880 MHz: IM3L = 2·F1 − F2 runs 1730-1738 MHz.
            var sweep = new PimSweep(TransmitterID.Tx1, measurement, tr.Configuration.Synth.FrequencyResolution_kHz,
                1880000, new Range(1805000, 1809000), 2000, band.FrequencyRange_kHz);
            // Tracing the formula: Tx1 at 1805000 kHz gives 2·1805000 − 1880000 = 1730000 kHz.
            // Each 1000 kHz Tx1 step moves the IM frequency by 2000 kHz, so 1809000 gives 1738000,
            // and the sweep yields five points.
            var points = new List<PimSweepEventArgs>();
            var toneMismatches = new List<double>();
            var finished = new ManualResetEventSlim();
            // The handler runs while the test thread is blocked in Wait, so the list is locked
            // both here and when it is read.
            tr.Sweeper.Result += (s, e) =>
            {
                var p = (PimSweepEventArgs)e;
                lock (points)
                {
                    points.Add(p);
                    // Each point reports the tones that made its IM frequency (read as it arrives:
                    // the tone dictionaries wrap the sweeper's own).
                    if (p.RxFrequency_kHz != measurement.Product.GetRxFrequency_kHz(p.TxFrequency_kHz[TransmitterID.Tx1], p.TxFrequency_kHz[TransmitterID.Tx2]))
                        toneMismatches.Add(p.RxFrequency_kHz);
                }
                // The finishing point is added before finished is set, so every point is in the
                // list when Wait returns.
                if (e.Finished)
                    finished.Set();
            };

            bpim.SetTxOn(TransmitterID.Tx1, true);
            bpim.SetTxOn(TransmitterID.Tx2, true);
            tr.Sweeper.StartSweep(sweep);

            Assert.True(finished.Wait(10000));
            lock (points)
            {
                Assert.Equal(new[] { 1730000.0, 1732000, 1734000, 1736000, 1738000 }, points.Select(p => p.RxFrequency_kHz));
                // PointCount must equal the number of events delivered, so no point is dropped or
                // repeated.
                Assert.Equal(sweep.PointCount, points.Count);
                Assert.All(points, p => Assert.Equal(1880000, p.TxFrequency_kHz[TransmitterID.Tx2]));
                Assert.Empty(toneMismatches);
            }
            Assert.False(tr.Sweeper.Running);
        }
        finally
        {
            tr.Stop();
        }
    }

    [Fact]
    public void ASweepRestartedWithinOnePointRunsOnlyTheNewSweep()
    {
        using var appData = new TempFolder();
        var (bpim, tr, fe) = Create(appData.Path, "iBA-1800F.xml");
        tr.Start();
        try
        {
            var band = fe.Configuration.RxBands["1800"];
            var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.Port1, FrontPort.Port1, band.Switch);
            // The two sweeps differ only in their Tx1 range, so stray points from the first are
            // easy to tell apart by frequency.
            PimSweep Sweep(double start, double stop) => new(TransmitterID.Tx1, measurement, tr.Configuration.Synth.FrequencyResolution_kHz,
                1880000, new Range(start, stop), 2000, band.FrequencyRange_kHz);
            var points = new List<(int Number, double Tx1)>();
            var finished = new ManualResetEventSlim();
            tr.Sweeper.Result += (s, e) =>
            {
                lock (points)
                    points.Add((e.SweepNumber, ((PimSweepEventArgs)e).TxFrequency_kHz[TransmitterID.Tx1]));
                if (e.Finished)
                    finished.Set();
            };
            bpim.SetTxOn(TransmitterID.Tx1, true);
            bpim.SetTxOn(TransmitterID.Tx2, true);

            tr.Sweeper.StartSweep(Sweep(1815000, 1825000));
            // The 250 ms pause lets the first sweep get under way, so the stop and the restart
            // fall inside a running sweep.
            Thread.Sleep(250);
            tr.Sweeper.StopSweep(false);
            tr.Sweeper.StartSweep(Sweep(1805000, 1809000));
            // SweepNumber is read right after the new start and used to select that sweep's
            // points. The stopped sweep may still report points under its own number.
            int number = tr.Sweeper.SweepNumber;

            Assert.True(finished.Wait(10000));
            // A further 300 ms lets late points arrive, so one reported after the finish under the
            // new number would show up in the check.
            Thread.Sleep(300);
            lock (points)
                Assert.Equal(new[] { 1805000.0, 1806000, 1807000, 1808000, 1809000 }, points.Where(p => p.Number == number).Select(p => p.Tx1));
        }
        finally
        {
            tr.Stop();
        }
    }
}
