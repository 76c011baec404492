/*
 * Drives the measurement modes of the fixture's simulated instruments through the HTTP API, and
 * drives the RTF result handlers directly by reflection. Attach gets a session token and binds it
 * to an instrument with setmeasband, then Session sends commands on that token and reads the
 * Response element or its Status message. The two RTF result tests reach an instrument's RTF mode
 * through BpimServer's private Instruments property and Instrument's private m_modes field. They
 * call the mode's private result handlers with a Track of five points and two peaks and take the
 * first Measurement event through SentBy. Both use instrument 2, so RtfModeOf attaches it only if
 * it is not attached yet.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Gardezo.BpimBackEnd;
using Gardezo.BpimBackEnd.MeasurementModes;
using Gardezo.BpimCommon;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace BpimBackEnd.Tests;

/// <summary>
/// The measurement modes over the XML API (HTTP through the web server to FastCGI), each test on
/// its own simulated instrument.
/// </summary>
public class ModeTests : IClassFixture<BackEndFixture>
{
    private static readonly XNamespace NS = "http://www.instruments.example";
    /// <summary>
    /// Every test of the class shares one back end through the class fixture, so each test picks
    /// its own instrument id to keep its settings apart.
    /// </summary>
    private readonly BackEnd m_backEnd;

    public ModeTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>An API session attached to an instrument (setmeasband), as a client makes one.</summary>
    private sealed class Session(HttpClient http, string baseUrl, string token)
    {
        /// <summary>
        /// Single throws when the reply has no Response element or more than one, which fails the
        /// test.
        /// </summary>
        public async Task<XElement> Get(string command) =>
            XDocument.Parse(await http.GetStringAsync($"{baseUrl}{token}/{command}")).Descendants(NS + "Response").Single();

        /// <summary>The error message of a command, or null when it answered without one.</summary>
        public async Task<string?> Error(string command) => (string?)(await Get(command)).Element(NS + "Status")?.Element(NS + "Message");
    }

    /// <summary>
    /// Any error from setmeasband fails the test here, so callers get only sessions bound to an
    /// instrument.
    /// </summary>
    private async Task<Session> Attach(HttpClient http, int instrumentId)
    {
        string baseUrl = $"http://127.0.0.1:{m_backEnd.WebPort}/api/";
        var token = (string)XDocument.Parse(await http.GetStringAsync(baseUrl + "connect")).Descendants(NS + "Token").Single();
        var session = new Session(http, baseUrl, token);
        Assert.Null(await session.Error($"setmeasband?Integer={instrumentId}"));
        return session;
    }

    /// <summary>
    /// Reads the Double children in document order, so the arrays compare position by position with
    /// the expected values.
    /// </summary>
    private static double[] Doubles(XElement response) => response.Elements(NS + "Double").Select(d => (double)d).ToArray();

    [Fact]
    public async Task Pim_mode_swept_tx_full_sweep_gives_every_sample_f1_up_then_f2_down()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var s = await Attach(http, 3);                                              // SIM iBA-1800A, Rx 1710-1785 MHz
        Assert.Null(await s.Error("setsingleim?Boolean=true"));
        // The first value is the sweep step, as getsweepstep echoes 10 back; 1805 and 1880 bound
        // the swept transmit range.
        Assert.Null(await s.Error("setmodesweeptx?Double=10&Double=1805&Double=1880&Boolean=true"));
        Assert.Equal(new double[] { 10 }, Doubles(await s.Get("getsweepstep")));

        Assert.Null(await s.Error("settrigger"));                                   // waits for the whole sweep
        var samples = (await s.Get("getsamples")).Elements(NS + "Sample").ToList();
        // Total is read from the first sample, and the next check uses it for every sample's
        // Count.
        int total = (int)samples[0].Attribute("Total")!;
        Assert.True(total > 2);
        // Counts must run 1, 2, … Total with none missing or repeated.
        Assert.Equal(Enumerable.Range(1, total), samples.Select(x => (int)x.Attribute("Count")!));
        Assert.Equal([false, true], samples.Select(x => (bool)x.Attribute("Finished")!).Distinct());
        Assert.True((bool)samples[^1].Attribute("Finished")!);
        var legs = samples.Select(x => (string)x.Attribute("SweepLeg")!).ToList();
        Assert.Equal(["F1Up", "F2Down"], legs.Distinct());
        // The first F2Down sample comes after the last F1Up sample, so the two legs do not
        // interleave.
        Assert.True(legs.IndexOf("F2Down") > legs.LastIndexOf("F1Up"));
        Assert.All(samples.Select(x => x.Element(NS + "IM")!), im =>
        {
            // Each IM frequency has to fall inside this instrument's receive band of 1710 to 1785
            // MHz.
            Assert.InRange((double)im.Attribute("Frequency")!, 1710, 1785);
            Assert.Equal(3, (int)im.Attribute("IM_Order")!);
        });
    }

    [Fact]
    public async Task Im_order_and_products_set_the_measured_products_and_resetpeaks_clears_their_peaks()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var s = await Attach(http, 4);                                              // SIM iBA-1800C, low side
        Assert.Null(await s.Error("settxfreqs?Double=1805&Double=1840"));          // IM3L 1770, IM5L 1735 MHz
        Assert.Null(await s.Error("setsingleim?Boolean=false"));
        Assert.Null(await s.Error("setimorder?Integer=3"));
        Assert.Equal(["IM3L", "IM5L", "IM7L", "IM9L"], (await s.Get("getproducts")).Elements().Select(e => e.Value));
        // Low-side products step down by the 35 MHz spacing of the two carriers: IM3L = 2·1805 −
        // 1840 = 1770, IM5L = 3·1805 − 2·1840 = 1735, IM7L = 1700, IM9L = 1665.
        Assert.Equal(new double[] { 1770, 1735, 1700, 1665 }, Doubles(await s.Get("getimfreqs")));
        // getimorder answers with the order and then the product name.
        Assert.Equal(["3", "IM3L"], (await s.Get("getimorder")).Elements().Select(e => e.Value));

        Assert.Equal("IM Product IM3H is not supported by this instrument. Valid products are IM3L,IM5L,IM7L,IM9L,IM11L", await s.Error("setproducts?String=IM3H"));
        Assert.StartsWith("XYZ is not a valid IM product.", await s.Error("setproducts?String=XYZ"));
        // Repeated String parameters give a list, and the list replaces the products chosen by
        // setimorder.
        Assert.Null(await s.Error("setproducts?String=IM3L&String=IM5L"));
        Assert.Equal(["IM3L", "IM5L"], (await s.Get("getproducts")).Elements().Select(e => e.Value));

        Assert.Null(await s.Error("settrigger"));
        // After a trigger, each selected product has a peak between −190 and 0.
        Assert.All(Doubles(await s.Get("getimpeakpower")), p => Assert.InRange(p, -190, 0));
        Assert.Null(await s.Error("resetpeaks"));
        // There are two values because setproducts left two products, and −200 stands for a
        // product with no peak held.
        Assert.Equal(new double[] { -200, -200 }, Doubles(await s.Get("getimpeakpower")));     // no peak held
    }

    [Fact]
    public async Task Ports_are_checked_against_the_instrument_bands()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var s = await Attach(http, 5);                                              // SIM iBA-1800F, band 1800 on Port1 and Port2
        Assert.Equal("Invalid Port selection. Valid values are Port1,Port2", await s.Error("settxport?String=Port7"));
        Assert.StartsWith("Invalid Band selection.", await s.Error("settxport?String=999&String=Port1"));
        Assert.StartsWith("Invalid Band selection.", await s.Error("setrxport?String=999&String=Port1"));
        Assert.Equal("Input 7 is not valid", await s.Error("setpxx?Integer=7"));
        Assert.Null(await s.Error("settxport?String=1800&String=Port2"));
        Assert.Null(await s.Error("setrxport?String=Port2"));

        var single = await Attach(http, 1);                                         // SIM iBA-0703A, band 700 on Port1 only
        Assert.StartsWith("The selected band is not available on the selected port.", await single.Error("settxport?String=700&String=Port2"));
    }

    [Fact]
    public async Task Cable_loss_is_kept_per_port_and_counts_against_the_power_range()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var s = await Attach(http, 6);                                              // SIM iBA-1921B, 33-43 dBm at the port
        // The default transmit power is 43 dBm, and 43 + 2.5 = 45.5 is above the 43 dBm top of the
        // range, so the call reports an error.
        Assert.Equal("Transmit power (43dBm) plus test port cable loss (2.5dB) is outside the valid range of 33:43dBm",
            await s.Error("settestportcableloss?Double=2.5"));
        // Even though the call reported an error, the loss is kept.
        Assert.Equal(new double[] { 2.5 }, Doubles(await s.Get("gettestportcableloss")));
        Assert.Null(await s.Error("settxpower?Double=40&Double=40"));
        // With the power lowered to 40 dBm, 40 + 3 = 43 is at the edge of the range and is
        // accepted.
        Assert.Null(await s.Error("settestportcableloss?String=Port1&Double=3"));
        Assert.Equal(new double[] { 3 }, Doubles(await s.Get("gettestportcableloss")));
        Assert.Equal("Invalid Port selection. Valid values are Port1", await s.Error("settestportcableloss?String=Port9&Double=1"));
    }

    [Fact]
    public async Task Rtf_mode_over_the_api_without_an_rtf_unit_refuses_trigger_and_calibration()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var s = await Attach(http, 7);                                              // SIM iBA-3501D, no RTF in its configuration
        // Selecting the mode succeeds; only triggering and calibrating need the RTF unit.
        Assert.Null(await s.Error("setmodertf"));
        Assert.Equal("The current mode configuration is invalid. Unable to Trigger.", await s.Error("settrigger"));
        Assert.Equal("DTP Calibration not started successfully, Please check settings", await s.Error("rtf.calibrate"));
    }

    [Fact]
    public async Task Rtf_rl_result_with_an_enhanced_track_gives_the_s11_track_point_count()
    {
        var rtf = await RtfModeOf(2);
        // The result is built through its non-public three-argument constructor from the track and
        // two nulls.
        var rlResult = typeof(Gardezo.RtfCore.Reflectometer.ReflectometerResult)
            .GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single(c => c.GetParameters().Length == 3)
            .Invoke([TrackWithTwoPeaks(), null, null]);

        // The handler is private, so it is called by reflection with a null sender.
        var data = await SentBy(rtf, () => Invoke(rtf, "OnTransceiverRangerRlResult", null, rlResult));

        // Five S11 points; the enhanced track has only two peaks above the reference.
        Assert.Equal(5, data.Metadata[0].PointCount);
    }

    [Fact]
    public async Task Rtf_dtp_result_with_an_enhanced_track_gives_the_pim_track_point_count()
    {
        var rtf = await RtfModeOf(2);
        var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.None, FrontPort.None, RxSwitch.None);
        var sweep = new DtpSweep(TransmitterID.Tx1, measurement, 1.0, 1880000, new Range(1805000, 1809000), 2000, new Range(1710000, 1785000), 0.88,
            new Dictionary<TransmitterID, double> { [TransmitterID.Tx1] = 43, [TransmitterID.Tx2] = 43 });
        // Replaces the mode's private sweep list with this single sweep before its result arrives.
        rtf.GetType().GetField("m_sweeps", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(rtf, new List<DtpSweep> { sweep });
        // The number is read from the sweeper after attaching, so it is the number current when
        // the result is raised.
        int sweepNumber = Instruments()[2].Bpim.Transceiver.Sweeper.SweepNumber;

        // The result of the sweep before the sweeper's current number, as a finished sweep gives.
        var data = await SentBy(rtf, () => Invoke(rtf, "OnTransceiverSweeperDtpResult", null, new DtpSweepEventArgs(sweepNumber - 1, TrackWithTwoPeaks())));

        // The second metadata entry counts all five track points, not the two peaks.
        Assert.Equal(5, data.Metadata[1].PointCount);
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

    /// <summary>
    /// Both estimator results share this fixed track: five points from 0 to 40 with peaks at 20 and
    /// 40.
    /// </summary>
    private sealed class Track : IEstimatorResults
    {
        public double DistanceToFault_m => 20;
        public double MagnitudeOfFault_logMag => -30;
        public Dictionary<double, double> Points { get; } = new() { [0] = -60, [10] = -50, [20] = -30, [30] = -55, [40] = -40 };
        public Dictionary<double, double> Peaks => GetPeaks(double.MinValue);
        /// <summary>
        /// The limit line is ignored, so any limit gives the same two peaks.
        /// </summary>
        public Dictionary<double, double> GetPeaks(double limitLine_logMag) => new() { [20] = -30, [40] = -40 };
    }

    /// <summary>
    /// The RTF mode of a simulated instrument, attached over the API unless another test of this
    /// class has attached it already.
    /// </summary>
    private async Task<Mode> RtfModeOf(int instrumentId)
    {
        // Tests may run in any order, so whichever one runs first attaches the instrument and the
        // other reuses it.
        if (!Instruments().ContainsKey(instrumentId))
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            await Attach(http, instrumentId);
        }
        // The modes live in a private dictionary of Instrument, reached by reflection.
        var modes = (IDictionary)typeof(Instrument).GetField("m_modes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Instruments()[instrumentId])!;
        // The cast throws if the instrument has no RTF mode entry.
        return (Mode)modes[ModeId.Rtf]!;
    }

    private ConcurrentDictionary<int, Instrument> Instruments() =>
        (ConcurrentDictionary<int, Instrument>)typeof(BpimServer).GetProperty("Instruments", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(m_backEnd.Server)!;

    /// <summary>
    /// Looks the method up by name only, so an overloaded name would throw AmbiguousMatchException.
    /// Exceptions from the call arrive wrapped in TargetInvocationException.
    /// </summary>
    private static void Invoke(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    /// <summary>The first measurement that <paramref name="mode"/> sends after <paramref name="trigger"/>.</summary>
    private static async Task<MeasurementData> SentBy(Mode mode, Action trigger)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises the event.
        var sent = new TaskCompletionSource<MeasurementData>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first measurement, and later ones are ignored.
        EventHandler<MeasurementEventArgs> record = (_, e) => sent.TrySetResult(e.Data);
        // The handler is added before the trigger so a measurement raised during the trigger call
        // is not missed.
        mode.Measurement += record;
        try
        {
            trigger();
            // If no measurement arrives within 10 s, WaitAsync throws TimeoutException.
            return await sent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // The handler is removed so later tests on the shared mode do not complete this test's
            // task.
            mode.Measurement -= record;
        }
    }
}
