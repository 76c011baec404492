/*
 * Exercises the app against simulated iPA instruments added to the app's shared device manager.
 * ConnectSimulatorAsync adds and connects one simulator under a serial of the test's own.
 * PimStateOnSimulatorAsync builds on it to make a PIM testing state current with that device on
 * port 1. The tests then drive modes, traces, the report and sign-in through AppResources. Each
 * test uses a different serial, because all of them add to one device list.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Identity = Gardezo.UnifyShared.Models.IdentityModel;

namespace UnifyShared.Tests;

/// <summary>
/// The simulated iPA as the device, added the way the host's simulator dialog adds it.
/// </summary>
public class DeviceTests
{
    public DeviceTests() => App.Start();

    private static async Task<IPADeviceModel> ConnectSimulatorAsync(string serial)
    {
        var model = AppResources.InstrumentManager.IpaCoreFiles.Keys.First();
        var simulator = new IPASimulator(AppResources.InstrumentManager, serial, model, "1", "1");
        var device = new IPADeviceModel(serial, model, simulator);
        AppResources.DeviceManager.AddDevice(device);
        await AppResources.DeviceManager.ConnectAsync(serial);
        // Waits at most 100 × 50 ms, about five seconds, for Connected and returns the device
        // either way; callers assert on its state.
        for (int i = 0; i < 100 && device.State != DeviceState.Connected; i++)
            await Task.Delay(50);
        return device;
    }

    /// <summary>
    /// Connects a simulated iPA and makes the app's PIM testing state for its first receive band
    /// the current one, with the iPA on port 1.
    /// </summary>
    private static async Task<(IPADeviceModel, UserStateModel)> PimStateOnSimulatorAsync(string serial)
    {
        var device = await ConnectSimulatorAsync(serial);
        var configuration = AppResources.ConfigurationManager;
        // The device's instrument for its configuration supplies the receive band; the assert
        // stops the test if the simulator gives none.
        Assert.True(device.TryGetInstrumentByConfiguration(out var instrument));
        var state = configuration.CreateIPAPIMTestingUserState(instrument, instrument.RxBands.Keys.First());
        configuration.ChangeUserState(state);
        configuration.AssignPort(device, 1);
        return (device, state);
    }

    [Fact]
    public async Task TheSimulatedIpaIsListedAndConnects()
    {
        var device = await ConnectSimulatorAsync("SIM-LIST");

        // The view model keeps its own device list; Single by serial fails if this device is
        // missing there or listed twice.
        var listed = Assert.Single(AppResources.DevicesViewModel.Devices, d => d.SerialNumber == "SIM-LIST");
        Assert.Equal(DeviceState.Connected, device.State);
        Assert.True(listed.IsConnected);
        Assert.Equal(90, device.BatteryPercentage);
    }

    [Fact]
    public async Task APimTestIsConfiguredAndStartedOnTheSimulatedIpa()
    {
        var (device, state) = await PimStateOnSimulatorAsync("SIM-PIM");
        // Item1 of each mode entry is the mode model; the first mode with a PIM trace on any
        // channel is the one run.
        var (mode, view) = state.Modes.First(m => m.Item1.Channels.SelectMany(c => c.Traces).Any(t => t.Type == Gardezo.Platform.MeasurementType.PIM));
        var trace = mode.Channels.SelectMany(c => c.Traces).First();
        // Holds because PimStateOnSimulatorAsync assigned the device to port 1 before returning.
        Assert.Same(device, trace.Port1.Device);

        // Continuations run asynchronously, so the await below does not resume on the thread that
        // raises the mode's events.
        var done = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A success sets null, which then fails the IsType check below; this run is expected to
        // end in a stop.
        mode.MeasurementSucceeded += (s, e) => done.TrySetResult(null);
        // A source update that lands during the run (the set-up's own, on a busy machine) pauses
        // it, which is reported the same way but keeps the mode running; the stop is awaited.
        mode.MeasurementFailed += (s, e) => { if (!mode.Running) done.TrySetResult(e); };
        mode.Start(false);

        // The mode is configured on the simulated iPA and its test started; the simulator reports
        // no measurements and testing stopped at its first poll, which the app takes as a stop.
        var stopped = Assert.IsType<SweepInterruptedException>(await done.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal(Gardezo.Platform.Pim.Interruption.User, stopped.Interruption);
        Assert.False(mode.Running);
    }

    [Fact]
    public void AModeWhoseFirstChannelWasRemovedDisposesTheOthers()
    {
        var configuration = AppResources.ConfigurationManager;
        var mode = new ModeModel(configuration.AppState, configuration.CreateBlankUserState(), "Channels");
        for (int i = 0; i < 3; i++)
            ConfigurationManager.CreateChannel(mode);

        mode.RemoveChannel(0);
        // After the first of three channels is removed, the other two are renumbered 0 and 1
        // rather than keeping 1 and 2.
        Assert.Equal(new[] { 0, 1 }, mode.Channels.Select(c => c.Index));
        mode.Dispose();
        Assert.Empty(mode.Channels);
    }

    [Fact]
    public async Task AMeasuredPimTraceIsRecordedAndPrintedInTheSiteReport()
    {
        var (device, state) = await PimStateOnSimulatorAsync("SIM-REPORT");
        var trace = state.Modes.SelectMany(m => m.Item1.Channels).SelectMany(c => c.Traces).First(t => t.Type == Gardezo.Platform.MeasurementType.PIM);

        // A finished sweep is loaded into the trace, as a recorded report item loads one.
        var points = new SortedList<double, Gardezo.Platform.ComplexNumber>();
        // Eleven points from the receive range's start to its end in tenths of its span, with
        // levels from -120 to -110. For a start of 700000 and a span of 10000 kHz the keys run
        // 700000, 701000 … 710000.
        for (int i = 0; i <= 10; i++)
            points[trace.RxRange_kHz.Start + i * trace.RxRange_kHz.Span / 10] = new Gardezo.Platform.ComplexNumber(-120 + i, 0);
        trace.OutputData = new Gardezo.Platform.Plots.TraceData(Gardezo.Platform.MeasurementType.PIM, Gardezo.Platform.Units.Unit.kHz, Gardezo.Platform.Units.Unit.dBm, points, points, true, true, 43, 43);

        // DisplayData may be filled in after OutputData is set, so it is polled for up to 100 × 20
        // ms.
        for (int i = 0; i < 100 && trace.DisplayData == null; i++)
            await Task.Delay(20);
        Assert.NotNull(trace.DisplayData);
        Assert.Same(device, trace.Port1?.Device);

        var report = AppResources.ReportModel;
        // The report is shared across the app, so it is cleared first; Single then sees only this
        // result.
        report.Clear();
        report.RecordResult(trace, new List<string> { "sector-b" }, "after cleaning", null);

        var item = Assert.Single(report.ItemModels);
        Assert.Contains("sector-b", item.Tags);
        var pdf = Path.Combine(App.Root, $"pim-{Guid.NewGuid():N}.pdf");
        report.GenerateTestReport(pdf);
        // A file of more than 1000 bytes shows that the report was rendered, not just created.
        Assert.True(new FileInfo(pdf).Length > 1000);
    }

    [Fact]
    public async Task ACommentEditIsKeptWhenThePlotEditorOpens()
    {
        var (device, state) = await PimStateOnSimulatorAsync("SIM-EDIT");
        var trace = state.Modes.SelectMany(m => m.Item1.Channels).SelectMany(c => c.Traces).First(t => t.Type == Gardezo.Platform.MeasurementType.PIM);
        var points = new SortedList<double, Gardezo.Platform.ComplexNumber>();
        for (int i = 0; i <= 10; i++)
            points[(trace.RxRange_kHz.Start + i * trace.RxRange_kHz.Span / 10) * 1e3] = new Gardezo.Platform.ComplexNumber(-120 + i, 0);
        trace.OutputData = new Gardezo.Platform.Plots.TraceData(Gardezo.Platform.MeasurementType.PIM, Gardezo.Platform.Units.Unit.Hz, Gardezo.Platform.Units.Unit.dBm, points, points, true, true, 43, 43);
        for (int i = 0; i < 100 && trace.DisplayData == null; i++)
            await Task.Delay(20);
        var report = AppResources.ReportModel;
        report.Clear();
        report.RecordResult(trace, new List<string>(), "before", null);

        using var edit = new Gardezo.UnifyShared.ViewModels.ReportItemEditViewModel(Assert.Single(report.ItemModels), AppResources.ReportViewModel.FormatOptions);
        edit.Comment = "after";
        edit.ToggleEditPlotCommand.Execute(null);
        // The plot editor may open after the command returns, so EditingPlot is polled for up to
        // 200 × 25 ms.
        for (int i = 0; i < 200 && !edit.EditingPlot; i++)
            await Task.Delay(25);

        Assert.True(edit.EditingPlot);
        // The comment typed before the editor opened must still count as a change and keep Save
        // available.
        Assert.True(edit.IsModified);
        Assert.True(edit.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task WithNoAccountNoFeatureIsAvailableAndTheLicensedFeaturesAreLocked()
    {
        var (device, state) = await PimStateOnSimulatorAsync("SIM-FEATURES");
        var configuration = AppResources.ConfigurationManager;
        // Item2 of the mode entry is its view; the first trace of its first channel carries the
        // feature locks.
        var trace = state.Modes.First().Item2.Channels[0].Traces[0];

        Assert.Equal(Identity.IdentityState.SignedOut, configuration.AppState.Identity.State);
        Assert.Empty(AppResources.FeatureManager.AvailableFeatures);
        Assert.Equal(FeatureLockStatus.Locked, trace.TransmissionFeatureLock.Status);
        Assert.Equal(FeatureLockStatus.Locked, trace.ChannelPowerFeatureLock.Status);
        Assert.NotEmpty(trace.TransmissionFeatureLock.Error);
    }

    [Fact]
    public async Task ARefusedSignInLeavesTheAccountSignedOut()
    {
        var identity = AppResources.ConfigurationManager.AppState.Identity;

        // The sign-in result is passed to the identity as the app would pass it. Here it is
        // expected to be an error, leaving no token and no features.
        var result = await AppResources.Authenticator.SignIn();
        await identity.OnSignedIn(result);

        Assert.True(result.IsError);
        Assert.Equal(Identity.IdentityState.SignedOut, identity.State);
        Assert.True(string.IsNullOrEmpty(identity.AccessToken));
        Assert.Empty(AppResources.FeatureManager.AvailableFeatures);
    }
}
