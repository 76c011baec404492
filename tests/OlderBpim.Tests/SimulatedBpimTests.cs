using System.Reflection;
using Gardezo.BPIM;
using Gardezo.BPIM.FrontEnd;
using Gardezo.BPIM.Transceiver;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;
using TransmitterID = Gardezo.Platform.Pim.TransmitterID;

namespace OlderBpim.Tests;

/// <summary>
/// The older BPIM (002) over its simulated transceiver and front end, with a configuration that
/// ships with the back end's simulated instruments.
/// </summary>
public class SimulatedBpimTests
{
    [Fact]
    public void Tones_and_a_PIM_sweep_run_on_the_simulated_BPIM()
    {
        OnSimulatedBpim((tr, fe) =>
        {
            Assert.True(tr.Tx[TransmitterID.Tx1].On && tr.Tx[TransmitterID.Tx2].On);

            var product = Product.ByName("IM3L");
            Assert.Contains(product, fe.Configuration.Products);
            var band = fe.Configuration.RxBands["DCS1800"];
            var measurement = new Measurement(product, FrontPort.None, FrontPort.None, band.Switch);
            // Tx1 swept 1805-1809 MHz against Tx2 at 1880 MHz: IM3L = 2·F1 − F2 runs 1730-1738 MHz.
            var sweep = new PimSweep(TransmitterID.Tx1, measurement, 1.0, 1880000, new Range(1805000, 1809000), 2000, band.FrequencyRange_kHz);
            var points = new List<PimSweepEventArgs>();
            var finished = new ManualResetEventSlim();
            tr.Sweeper.Result += (s, e) =>
            {
                lock (points)
                    points.Add((PimSweepEventArgs)e);
                if (e.Finished)
                    finished.Set();
            };

            tr.Sweeper.StartSweep(sweep);

            Assert.True(finished.Wait(10000));
            lock (points)
            {
                Assert.True(points.Last().Finished);
                Assert.Equal(new[] { 1730000.0, 1732000, 1734000, 1736000 }, points.Take(points.Count - 1).Select(p => p.RxFrequency_kHz));
                Assert.All(points, p => Assert.Equal(1880000, p.TxFrequency_kHz[TransmitterID.Tx2]));
            }
        });
    }

    [Fact]
    public void After_a_multi_sweep_a_PIM_sweep_reports_each_point_with_its_own_tones()
    {
        OnSimulatedBpim((tr, fe) =>
        {
            var band = fe.Configuration.RxBands["DCS1800"];
            var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.None, FrontPort.None, band.Switch);
            var points = new List<(double Rx, double Tx1)>();
            var finished = new SemaphoreSlim(0);
            tr.Sweeper.Result += (s, e) =>
            {
                if (e is PimSweepEventArgs p)
                    lock (points)
                        points.Add((p.RxFrequency_kHz, p.TxFrequency_kHz[TransmitterID.Tx1]));
                if (e.Finished)
                    finished.Release();
            };

            // A multi-sweep that runs to its end frees the sweeper for the next sweep.
            tr.Sweeper.StartSweep(new MultiSweep(1805000, 1880000, [measurement], 1));
            Assert.True(finished.Wait(10000));
            Assert.True(SpinWait.SpinUntil(() => !tr.Sweeper.Running, 5000));

            // Tx1 swept 1805-1809 MHz against Tx2 at 1880 MHz: each point's Rx is 2·F1 − F2 of its
            // own Tx1, starting at 1805 MHz.
            tr.Sweeper.StartSweep(new PimSweep(TransmitterID.Tx1, measurement, 1.0, 1880000, new Range(1805000, 1809000), 2000, band.FrequencyRange_kHz));
            Assert.True(finished.Wait(10000));
            lock (points)
            {
                Assert.Equal(new[] { 1805000.0, 1806000, 1807000, 1808000, 1809000 }, points.Select(p => p.Tx1));
                Assert.All(points, p => Assert.Equal(2 * p.Tx1 - 1880000, p.Rx));
            }
        });
    }

    [Fact]
    public void An_rtf_rl_result_with_an_enhanced_track_gives_the_s11_track_point_count()
    {
        OnSimulatedBpim((tr, fe, appData) =>
        {
            var rtf = RtfModeOf(tr, fe, appData);
            var rlResult = typeof(Gardezo.RtfCore.Reflectometer.ReflectometerResult)
                .GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single(c => c.GetParameters().Length == 3)
                .Invoke([TrackWithTwoPeaks(), null, null]);

            var metadata = MetadataSent(rtf, () => Invoke(rtf, "OnRangerRLResult", null, rlResult));

            // Five S11 points; the enhanced track has only two peaks above the reference.
            Assert.Equal(5, metadata[0].PointCount);
        });
    }

    [Fact]
    public void An_rtf_dtp_result_with_an_enhanced_track_gives_the_pim_track_point_count()
    {
        OnSimulatedBpim((tr, fe, appData) =>
        {
            var rtf = RtfModeOf(tr, fe, appData);
            var band = fe.Configuration.RxBands["DCS1800"];
            var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.None, FrontPort.None, band.Switch);
            var sweep = new DtpSweep(TransmitterID.Tx1, measurement, 1.0, 1880000, new Range(1805000, 1809000), 2000, band.FrequencyRange_kHz, 0.88,
                new Dictionary<TransmitterID, double> { [TransmitterID.Tx1] = 43, [TransmitterID.Tx2] = 43 });
            rtf.GetType().GetField("m_sweeps", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(rtf, new List<DtpSweep> { sweep });

            // The result of the sweep before the sweeper's current number, as a finished sweep gives.
            var metadata = MetadataSent(rtf, () => Invoke(rtf, "OnDTPResult", null, new DtpSweepEventArgs(tr.Sweeper.SweepNumber - 1, TrackWithTwoPeaks())));

            Assert.Equal(5, metadata[1].PointCount);
        });
    }

    /// <summary>
    /// A standard and an enhanced track of five points each, of which two of the enhanced points
    /// are peaks.
    /// </summary>
    private static Dictionary<EstimatorResultsType, IEstimatorResults> TrackWithTwoPeaks() => new()
    {
        [EstimatorResultsType.Periodogram] = new Track(),
        [EstimatorResultsType.ModifiedCovariance] = new Track(),
    };

    private sealed class Track : IEstimatorResults
    {
        public double DistanceToFault_m => 20;
        public double MagnitudeOfFault_logMag => -30;
        public Dictionary<double, double> Points { get; } = new() { [0] = -60, [10] = -50, [20] = -30, [30] = -55, [40] = -40 };
        public Dictionary<double, double> Peaks => GetPeaks(double.MinValue);
        public Dictionary<double, double> GetPeaks(double limitLine_logMag) => new() { [20] = -30, [40] = -40 };
    }

    /// <summary>
    /// The RTF mode of an older-server instrument (003) built over the simulated BPIM.
    /// </summary>
    private static object RtfModeOf(SimulatedTransceiver tr, SimulatedFrontEnd fe, string appData)
    {
        // The instrument reads its default state for its model, e.g. Configuration/State/000-iBA-1800F.xml.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        fe.Configuration.Model = "iBA-1800F";
        var server = new BPIMServer(appData, null, new Gardezo.Platform.Logger());
        var instrumentType = typeof(BPIMServer).Assembly.GetType("Gardezo.BPIM.Instrument")!;
        var instrument = Activator.CreateInstance(instrumentType, BindingFlags.Public | BindingFlags.Instance, null,
            [1, "SIM", new BPIM(tr, fe), server, null, InstrumentType.BPIM], null)!;
        var modes = (System.Collections.IDictionary)instrumentType.GetField("m_modes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(instrument)!;
        return modes[ModeID.RTF]!;
    }

    private static void Invoke(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    /// <summary>
    /// The metadata of the last measurement that <paramref name="mode"/> sends to its listeners
    /// while <paramref name="trigger"/> runs.
    /// </summary>
    private static Dictionary<int, MeasurementMetadata> MetadataSent(object mode, Action trigger)
    {
        var sent = new List<MeasurementData>();
        var measurement = mode.GetType().GetEvent("Measurement")!;
        Action<object?, EventArgs> record = (_, e) => sent.Add((MeasurementData)e.GetType().GetProperty("Data")!.GetValue(e)!);
        var handler = Delegate.CreateDelegate(measurement.EventHandlerType!, record.Target, record.Method);
        measurement.AddEventHandler(mode, handler);
        trigger();
        measurement.RemoveEventHandler(mode, handler);
        return sent.Last().Metadata;
    }

    /// <summary>
    /// Runs <paramref name="test"/> on a started simulated BPIM with both tones on, then stops it
    /// and removes its app-data folder.
    /// </summary>
    private static void OnSimulatedBpim(Action<SimulatedTransceiver, SimulatedFrontEnd> test) =>
        OnSimulatedBpim((tr, fe, _) => test(tr, fe));

    /// <summary>
    /// As above, also handing <paramref name="test"/> the app-data folder.
    /// </summary>
    private static void OnSimulatedBpim(Action<SimulatedTransceiver, SimulatedFrontEnd, string> test)
    {
        string appData = Path.Combine(Path.GetTempPath(), "older-bpim-" + Guid.NewGuid().ToString("N"));
        string configuration = Path.Combine(AppContext.BaseDirectory, "Configuration", "Core", "iBA-1800F.xml");
        var tr = new SimulatedTransceiver(configuration, null, appData);
        var fe = new SimulatedFrontEnd("SIMFE01");
        var bpim = new BPIM(tr, fe);
        tr.Start();
        try
        {
            bpim.SetTxOn(TransmitterID.Tx1, true);
            bpim.SetTxOn(TransmitterID.Tx2, true);
            test(tr, fe, appData);
        }
        finally
        {
            tr.Stop();
            try { Directory.Delete(appData, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
