/*
 * Checks the app's models against a simulated iPA, trace math, transmission sources and plot
 * decoration. Two tests connect a simulator with ConnectSimulatedIpa and reach its private members
 * by reflection. One raises the simulator's RL-check failure during a sweep. The other routes the
 * device's client calls through RecordingClient to see what a sweep start asks for. The rest build
 * a mode, channel and traces from the shared ConfigurationManager, or a bare plot with a
 * PlotDecorator, and check the values that reach the display.
 */
using System.Reflection;
using Gardezo.Platform;
using Gardezo.IpaCommon;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Plotting;
using Gardezo.SpectralAnalysis.Processing.Functions;
using OxyPlot;
using OxyPlot.Annotations;

namespace UnifyShared.Tests;

public class ModelFaults42A
{
    public ModelFaults42A() => App.Start();

    /// <summary>
    /// Also returns the simulator, so a test can reach its private members. The wait is at most
    /// five seconds, and the device is returned whether or not it connected.
    /// </summary>
    private static async Task<(IPASimulator, IPADeviceModel)> ConnectSimulatedIpa(string name)
    {
        var model = AppResources.InstrumentManager.IpaCoreFiles.Keys.First();
        var simulator = new IPASimulator(AppResources.InstrumentManager, name, model, "1", "1");
        var device = new IPADeviceModel(name, model, simulator);
        AppResources.DeviceManager.AddDevice(device);
        await AppResources.DeviceManager.ConnectAsync(name);
        for (int i = 0; i < 100 && device.State != DeviceState.Connected; i++)
            await Task.Delay(50);
        return (simulator, device);
    }

    [Fact]
    public async Task AnRlCheckFailureDuringAReflectometerSweepIsReported()
    {
        var (simulator, device) = await ConnectSimulatedIpa("SIM-RL");

        // The iPA reports a failed RL check while the sweep runs, as it does in place of a result.
        var rlCheckFailed = (Delegate)typeof(IPASimulator).GetField("RlCheckFailed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(simulator);
        var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The sweep uses the first band–port pair. On each progress report of 0 or more, the
        // failure is raised for Port1 from the Ipa source; the sweep's error or completion then
        // settles the task.
        var bandPortPair = device.Configuration.BandPortPairs.Keys.First();
        ((IRTF)device).ReflectometerSweep(false, bandPortPair, 100, 0.85, true, true, CancellationToken.None).Subscribe(
            r => { if (r.Progress >= 0) rlCheckFailed.DynamicInvoke(RlFailureSource.Ipa, new List<FrontPort> { FrontPort.Port1 }); },
            e => failed.TrySetResult(e),
            () => failed.TrySetResult(null));

        var error = await failed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Compared by type name. A completion sets null, which makes the name null and fails the
        // check.
        Assert.Equal("RlCheckFailedException", error?.GetType().Name);
    }

    /// <summary>
    /// The iPA's client, recording what each RTF sweep start asks for.
    /// </summary>
    public class RecordingClient : DispatchProxy
    {
        /// <summary>
        /// Must be set before the device makes its first call, as every call is forwarded to it.
        /// </summary>
        public Wellebex.IpaHub.IClient Target;
        /// <summary>
        /// Only the first StartRtfSweep sets this; TrySetResult ignores later ones.
        /// </summary>
        public readonly TaskCompletionSource<bool> RtfSweepCheckRl = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // args[2], the third argument of StartRtfSweep, is the flag recorded as the RL check.
            if (targetMethod.Name == nameof(Wellebex.IpaHub.IClient.StartRtfSweep))
                RtfSweepCheckRl.TrySetResult((bool)args[2]);
            // Every call, recorded or not, goes on to the simulator, so the device works as it
            // would with its own client.
            return targetMethod.Invoke(Target, args);
        }
    }

    [Fact]
    public async Task AnRtfPimometerSweepWithoutRlCheckingDoesNotAskTheIpaForIt()
    {
        var (simulator, device) = await ConnectSimulatedIpa("SIM-DTP");
        // DispatchProxy.Create returns an object that is both the client interface and a
        // RecordingClient, hence the cast through object.
        var client = DispatchProxy.Create<Wellebex.IpaHub.IClient, RecordingClient>();
        var recorder = (RecordingClient)(object)client;
        recorder.Target = simulator;
        // Overwriting the device's private m_client puts the proxy between the device and the
        // simulator for every later call.
        typeof(IPADeviceModel).GetField("m_client", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(device, client);

        var props = new RTFPimometerProps
        {
            Product = Product.ByName("IM3L"), BandPortPairName = device.Configuration.BandPortPairs.Keys.First(), Range_m = 100, VelocityFactor = 0.85,
            TxRange1_kHz = new Gardezo.Platform.Range(0, 1e9), TxRange2_kHz = new Gardezo.Platform.Range(0, 1e9), PowerSetpoint1_dBm = 43, PowerSetpoint2_dBm = 43
        };
        using var cts = new CancellationTokenSource();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ((IRTF)device).PimometerSweep(false, props, true, false, cts.Token).Subscribe(_ => { }, _ => done.TrySetResult(), () => done.TrySetResult());

        // Waits for the first sweep start. The cancel and the wait on done then end the sweep so
        // it does not outlive the test.
        var checkRl = await recorder.RtfSweepCheckRl.Task.WaitAsync(TimeSpan.FromSeconds(20));
        cts.Cancel();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(checkRl);
    }

    [Fact]
    public async Task ATransmissionSweepIsPlottedAtItsFrequencies()
    {
        var configuration = AppResources.ConfigurationManager;
        var mode = new ModeModel(configuration.AppState, configuration.CreateSweepTestingUserState(), "Transmission");
        var trace = ConfigurationManager.CreateReturnLossTrace(ConfigurationManager.CreateChannel(mode));
        // The mode attaches a source of its own to a new or changed trace on a pool thread; each
        // step waits for it, as the trace's input is not to be set from two threads at once.
        for (int i = 0; i < 100 && trace.Source == null; i++)
            await Task.Delay(20);
        // Switching the trace to an IVA transmission measurement leads the mode to attach a
        // TransometerSource, which the loop below waits for.
        trace.Set(Gardezo.UnifyShared.Enums.InstrumentType.IVA, MeasurementType.Transmission, Unit.dB);
        var model = AppResources.InstrumentManager.IpaCoreFiles.Keys.First();
        trace.Port2.Device = new IPADeviceModel("SIM-RX", model, new IPASimulator(AppResources.InstrumentManager, "SIM-RX", model, "1", "1"));
        for (int i = 0; i < 100 && trace.Source is not Gardezo.UnifyShared.Sources.TransometerSource; i++)
            await Task.Delay(20);
        // A second source on the same trace, built for the test; its private Process is invoked by
        // reflection with the result below.
        var source = new Gardezo.UnifyShared.Sources.TransometerSource(trace);

        // The receiver's calibrated points are keyed by frequency in kHz.
        var points = new SortedList<double, double> { [700000] = -3, [800000] = -4 };
        var result = new CaaTransometerResult("SIM-RX", new Gardezo.Platform.Range(700000, 800000), true, 0, points);
        typeof(Gardezo.UnifyShared.Sources.TransometerSource).GetMethod("Process", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, new object[] { false, result, false });

        for (int i = 0; i < 100 && trace.DisplayData == null; i++)
            await Task.Delay(20);
        // The keys must come out in the trace's axis unit. With an axis in MHz, 700000 and 800000
        // kHz become 700 and 800.
        Assert.Equal(new[] { trace.XAxisUnit.Convert(700000, Unit.kHz), trace.XAxisUnit.Convert(800000, Unit.kHz) }, trace.DisplayData.Points.Keys);
        source.Dispose();
    }

    [Fact]
    public void TraceMathOverPartlyOverlappingFrequencyRangesKeepsTheSharedRangeInTheAxisUnit()
    {
        var configuration = AppResources.ConfigurationManager;
        var mode = new ModeModel(configuration.AppState, configuration.CreateSweepTestingUserState(), "Math");
        var channel = ConfigurationManager.CreateChannel(mode);
        var source = ConfigurationManager.CreateReturnLossTrace(channel);
        var operand = ConfigurationManager.CreateReturnLossTrace(channel);
        source.Range_kHz = new Gardezo.Platform.Range(700000, 800000);
        // The ranges overlap from 750000 to 800000 kHz, half of each.
        operand.Range_kHz = new Gardezo.Platform.Range(750000, 850000);

        // Picks the option that subtracts operand from source; the compatibility and range checked
        // below are read from it.
        source.TraceMath = source.TraceMathOptions.First(m => m.Operand == operand && m.Operation == TraceMathOperation.Subtract);

        // The expected shared range is converted into the source's axis unit; for MHz it is 750 to
        // 800.
        var shared = source.XAxisUnit.Convert(new Gardezo.Platform.Range(750000, 800000), Unit.kHz);
        Assert.Equal(BinarySourceCompatibility.PartialRange, source.TraceMath.SourceCompatibility);
        Assert.Equal((shared.Start, shared.End), (source.TraceMath.CompatibleRange.Start, source.TraceMath.CompatibleRange.End));
        source.ClearTraceMath();
    }

    [Fact]
    public void APowerMeasurementShadesItsRangeOnAFrequencyAxisAndFollowsItsChanges()
    {
        var plot = new PlotModel();
        var decorator = new PlotDecorator(plot, "x", "y") { XDisplayUnit = Unit.MHz };
        var power = new PowerMeasurement("power", new Gardezo.Platform.Range(700000, 710000)) { Label = "P", Type = PowerMeasurementType.CW };
        decorator.BindPowerMeasurementResult(new PowerMeasurementResult(power));
        var region = Assert.Single(plot.Annotations.OfType<RectangleAnnotation>());
        // The range is held in kHz and the axis shows MHz, so 700000–710000 is drawn as 700–710.
        Assert.Equal((700.0, 710.0), (region.MinimumX, region.MaximumX));

        power.Range_kHz = new Gardezo.Platform.Range(720000, 730000);

        // The annotation read before the change now spans 720–730, so the decorator moves the
        // existing rectangle.
        Assert.Equal((720.0, 730.0), (region.MinimumX, region.MaximumX));
    }

    [Fact]
    public void APowerMeasurementResultThatTurnsInvalidShowsItsRangeAndLabelInTheInvalidColors()
    {
        var decorator = new PlotDecorator(new PlotModel(), "x", "y") { XDisplayUnit = Unit.MHz, YDisplayUnit = Unit.dBm };
        var result = new PowerMeasurementResult(new PowerMeasurement("power", new Gardezo.Platform.Range(700000, 710000)) { Label = "P", Type = PowerMeasurementType.CW });
        decorator.BindPowerMeasurementResult(result);
        // One point at 705 MHz, inside the range, at -10 dBm.
        result.Update(new[] { new PointD(705, -10) }, Unit.MHz, Unit.dBm, null, null);
        var label = Assert.Single(decorator.PlotModel.Annotations.OfType<PowerMeasurementDataAnnotation>());
        Assert.Equal(decorator.LimitValidColorSolid, label.Color);

        // Only the validity flag changes; the region and label already bound must both take the
        // invalid colors.
        result.IsValid = false;

        var region = Assert.Single(decorator.PlotModel.Annotations.OfType<RectangleAnnotation>());
        Assert.Equal(decorator.LimitInvalidColorTransparent, region.Fill);
        Assert.Equal(decorator.LimitInvalidColorSolid, label.Color);
    }
}
