/*
 * Tests the Iqa class against FakeIqa, reaching it through simulated streams that the static
 * constructor registers under the name "IqaSim". Each test starts a fake on a host name of its own
 * and opens Iqa with a connection string naming that host. The fake's public fields then act as
 * the device's readings, and its recorded commands are checked. Tests that need settings write a
 * small XML configuration into a temporary directory, and each test closes the device and deletes
 * that directory in finally. One test drives the raw ProtoMan client directly, and one builds an
 * Iqa with only an RTF configuration to check DTP calibration logging.
 */
using Gardezo.IqaCore;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Protoman;

namespace IqaCore.Tests;

public class IqaTests
{
    static IqaTests()
    {
        // A static constructor runs once before the first test, so the factory is registered a
        // single time for the whole class.
        PollingClient.AddStreamFactory(new SimulatedStreamFactory("IqaSim"));
    }

    private static (Iqa, FakeIqa) Open(string host, string? configuration = null)
    {
        // The fake is started before Open so the server is accepting when the client attaches.
        var device = FakeIqa.Start(host);
        var iqa = new Iqa(configuration!, null!, null!);
        iqa.Open($"Stream=IqaSim;Host={host}");
        return (iqa, device);
    }

    [Fact]
    public void OpenOverAStreamFactoryPollsTheDevice()
    {
        var (iqa, device) = Open("iqa-open");
        try
        {
            var info = new TaskCompletionSource<IqaInfo>();
            // Info fires on every poll; TrySetResult keeps the first reading and ignores the rest.
            iqa.Info += (s, i) => info.TrySetResult(i);

            Assert.True(iqa.IsOpen);
            Assert.True(info.Task.Wait(5000));
            Assert.Equal(3300, info.Task.Result.VoltPIC_mV);
            // The default Temperature of 30 in the fake reaches the client as Tx1's first sensor.
            Assert.Equal(30, iqa.Transmitter[TransmitterID.Tx1].Temperature_degC);
        }
        finally
        {
            iqa.Close();
        }
    }

    [Fact]
    public void CommandsAreAnsweredAfterAPowerCheckOnAnOpenClient()
    {
        // The returned fake is not needed; the client reaches it through its own SimulatedStream
        // with the same host.
        FakeIqa.Start("iqa-power-check");
        var client = new Gardezo.IqaCore.ProtoMan.Iqa.Client(new SimulatedStream("Host=iqa-power-check"), false, 1, null);
        client.Open();
        try
        {
            Assert.True(client.CheckPower());

            // Run as a task so that a missing reply fails the test after five seconds instead of
            // blocking it.
            var partNumber = Task.Run(client.GetPartNumber);

            Assert.True(partNumber.Wait(5000), "no reply after CheckPower");
            Assert.Equal("iQA-TEST", partNumber.Result);
        }
        finally
        {
            client.Close();
        }
    }

    /// <summary>
    /// Checks the condition every 5 ms and fails once 5000 ms have passed; int subtraction on
    /// TickCount still gives the elapsed time across a wrap.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var start = Environment.TickCount;
        while (!condition())
        {
            Assert.True(Environment.TickCount - start < 5000, "timed out");
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void ReceiverIsTunedToTheProductOfTheTransmitterFrequencies()
    {
        var dir = Directory.CreateTempSubdirectory("iqarx").FullName;
        var config = Path.Combine(dir, "iqa.xml");
        File.WriteAllText(config, "<Configuration><Version>2</Version><Rx><LowBand_kHz Start=\"1700000\" End=\"2000000\" /><LowBandIFSign>Plus</LowBandIFSign></Rx></Configuration>");
        var device = FakeIqa.Start("iqa-rx");
        // Set before Open so the first synth polls already report these frequencies, in Hz.
        device.SynthFrequency_Hz[(int)Gardezo.IqaCore.ProtoMan.Iqa.Synth.Tx1] = 1930000000;
        device.SynthFrequency_Hz[(int)Gardezo.IqaCore.ProtoMan.Iqa.Synth.Tx2] = 1990000000;
        var iqa = new Iqa(config, null!, null!);
        iqa.Open("Stream=IqaSim;Host=iqa-rx");
        try
        {
            // Tx2 reading 1990000 kHz shows the synth polls have reached the client before the
            // receiver is tuned from them.
            WaitFor(() => iqa.Transmitter[TransmitterID.Tx2].Frequency_kHz == 1990000);

            var rx_kHz = iqa.Receiver.SetFrequency_kHz(Product.ByName("IM3L"));

            // 2 x 1930 - 1990 MHz, received through an IF of 90 MHz above the LO.
            Assert.Equal(1870000, rx_kHz);
            // The device records the LO in Hz while the method returns kHz.
            Assert.Equal(1780000000UL, device.SetFrequencies[Gardezo.IqaCore.ProtoMan.Iqa.Synth.RxLO1]);
        }
        finally
        {
            iqa.Close();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void DeviceAlarmsAreReportedAndCleared()
    {
        var (iqa, device) = Open("iqa-alarms");
        try
        {
            // Set after Open; the next Poll reports the alarm bit and WaitFor waits for it to
            // arrive.
            device.Alarms = (ushort)IqaAlarmId.PowerOnReset;
            WaitFor(() => iqa.Alarms.ContainsKey(IqaAlarmId.PowerOnReset));

            iqa.ClearAlarms();

            WaitFor(() => !iqa.Alarms.ContainsKey(IqaAlarmId.PowerOnReset));
        }
        finally
        {
            iqa.Close();
        }
    }

    [Fact]
    public void TargetPowerPicksTheCalibratedBiasModeAndRefusesOutOfRange()
    {
        var (iqa, device) = Open("iqa-power");
        try
        {
            var tx = iqa.Calibration.Port[FrontPort.Port1].Tx[TransmitterID.Tx1];
            var byBias = new Gardezo.Platform.Collections.XmlSerializableSortedDictionary<int, Calibration.AttnToDbmPoint[]>
            {
                { 40, new[] { new Calibration.AttnToDbmPoint(0, 30) } },
                { 46, new[] { new Calibration.AttnToDbmPoint(0, 40) } },
            };
            // A single 1930000 entry holds one point for bias 40 and one for bias 46.
            tx.AttnToDbmData["model"] = new Gardezo.Platform.Collections.XmlSerializableSortedList<double, Gardezo.Platform.Collections.XmlSerializableSortedDictionary<int, Calibration.AttnToDbmPoint[]>> { { 1930000, byBias } };
            foreach (var bias in new[] { 40, 46 })
            {
                var factors = new Gardezo.Platform.Collections.XmlSerializableDictionary<FETID, float>();
                // Each bias mode's factor is the bias divided by 100, so bias 46 sends 0.46 for
                // every FET, which the assertion on FET 0 reads back from the fake.
                foreach (FETID fet in Enum.GetValues<FETID>()) factors[fet] = bias / 100f;
                tx.BiasFactors[bias] = factors;
            }
            var transmitter = iqa.Transmitter[TransmitterID.Tx1];

            // The test expects 43 dBm to choose bias 46, and 50 dBm to be refused with the setting
            // left at 43.
            transmitter.TargetPower_dBm = 43;

            Assert.Equal(46, transmitter.BiasMode);
            Assert.Equal(43, transmitter.TargetPower_dBm);
            Assert.Equal(0.46f, device.BiasFactors[Gardezo.IqaCore.ProtoMan.Iqa.Tx.Tx1][0]);
            Assert.Throws<ArgumentOutOfRangeException>(() => transmitter.TargetPower_dBm = 50);
            Assert.Equal(43, transmitter.TargetPower_dBm);
        }
        finally
        {
            iqa.Close();
        }
    }

    [Fact]
    public void ReadingWhileTheRxAttenuatorSettlesIsFlagged()
    {
        var dir = Directory.CreateTempSubdirectory("iqaatt").FullName;
        var config = Path.Combine(dir, "iqa.xml");
        // A 60000 ms settling time keeps the settling flag raised long enough for WaitFor to see
        // it.
        File.WriteAllText(config, "<Configuration><Version>2</Version><Rx><LowBand_kHz Start=\"1700000\" End=\"2000000\" /><LowBandIFSign>Plus</LowBandIFSign><AttSettlingTime_ms>60000</AttSettlingTime_ms></Rx></Configuration>");
        var device = FakeIqa.Start("iqa-att");
        // 1780 MHz on RxLO1 matches a 1870 MHz receive frequency through the 90 MHz IF shown in
        // the tuning test.
        device.SynthFrequency_Hz[(int)Gardezo.IqaCore.ProtoMan.Iqa.Synth.RxLO1] = 1780000000;
        var iqa = new Iqa(config, null!, null!);
        iqa.Open("Stream=IqaSim;Host=iqa-att");
        try
        {
            // 1000 mV reads -60 dBm at 1870 MHz, above the -68 dBm switch point, so the attenuator switches in.
            iqa.Calibration.Port[FrontPort.Port1].Rx.Data[0] = new Gardezo.Platform.Collections.XmlSerializableDictionary<string, Gardezo.Platform.Collections.XmlSerializableSortedList<double, Calibration.Point[]>>
            {
                { "model", new Gardezo.Platform.Collections.XmlSerializableSortedList<double, Calibration.Point[]>
                    { { 1870000, new[] { new Calibration.Point(0, 500, -80), new Calibration.Point(0, 1500, -40) } } } },
            };

            WaitFor(() => (iqa.Receiver.AlarmFlags & ReceiverAlarmId.AttenuatorChanging) != 0);
        }
        finally
        {
            iqa.Close();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RxSweepPointIsMeasuredThroughTheCalibration()
    {
        var dir = Directory.CreateTempSubdirectory("iqasweep").FullName;
        var config = Path.Combine(dir, "iqa.xml");
        File.WriteAllText(config, "<Configuration><Version>2</Version><Rx><LowBand_kHz Start=\"1700000\" End=\"2000000\" /><LowBandIFSign>Plus</LowBandIFSign></Rx></Configuration>");
        var device = FakeIqa.Start("iqa-sweep");
        var iqa = new Iqa(config, null!, null!);
        iqa.Open("Stream=IqaSim;Host=iqa-sweep");
        try
        {
            // Switched off so the sweep reading goes straight through the calibration without the
            // attenuator changing.
            iqa.Receiver.AttenuatorControlEnabled = false;
            // The fake's default raw power of 1000 lies midway between the 500 and 1500 points, so
            // the expected reading is midway between -110 and -70, that is -90 dBm.
            iqa.Calibration.Port[FrontPort.Port1].Rx.Data[0] = new Gardezo.Platform.Collections.XmlSerializableDictionary<string, Gardezo.Platform.Collections.XmlSerializableSortedList<double, Calibration.Point[]>>
            {
                { "model", new Gardezo.Platform.Collections.XmlSerializableSortedList<double, Calibration.Point[]>
                    { { 1870000, new[] { new Calibration.Point(0, 500, -110), new Calibration.Point(0, 1500, -70) } } } },
            };
            var result = new TaskCompletionSource<SweepEventArgs>();
            iqa.Sweeper.Result += (s, e) => result.TrySetResult(e);

            // One receive frequency, 1870000 kHz, where the calibration above has points.
            iqa.Sweeper.StartSweep(new RxSweep(new List<double> { 1870000 }, 1));

            Assert.True(result.Task.Wait(5000));
            var point = Assert.IsType<RxSweepEventArgs>(result.Task.Result);
            Assert.True(point.Finished);
            Assert.Equal(1870000, point.RxFrequency_kHz);
            Assert.Equal(-90, point.RxPower_dBm, 6);
        }
        finally
        {
            iqa.Close();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void DtpCalibrationThatFailsBeforeItsFirstPointClosesItsLog()
    {
        var dir = Directory.CreateTempSubdirectory("iqadtp").FullName;
        var rtfConfig = Path.Combine(dir, "rtf.xml");
        File.WriteAllText(rtfConfig, "<RTF><Version>1</Version></RTF>");
        Gardezo.RtfCore.RTF.UsbDetectionEnabled = false;
        using var rtfDevice = new RtfCore.Tests.RtfDevice("iqa-dtp-rtf");
        var iqa = new Iqa(null!, null!, rtfConfig);
        // The sweep needs the RTF connected through a simulated stream, so its internal instance
        // is wired to the test device here.
        var rtf = iqa.Ranger._rtf;
        rtf.AddStreamFactory(new SimulatedStreamFactory("sim"));
        rtf.Connect("Stream=sim;Host=iqa-dtp-rtf");
        try
        {
            // Set before the calibration starts so the failing run opens its log at this path.
            iqa.Sweeper.LogFileName = Path.Combine(dir, "dtp.log");
            var measurement = new Measurement(Product.ByName("IM3L"), FrontPort.Port1, FrontPort.Port1, RxSwitch.Unspecified);
            var sweep = new DtpSweep(TransmitterID.Tx2, measurement, 100, 925000, new Gardezo.Platform.Range(925000, 960000), 1000,
                new Gardezo.Platform.Range(880000, 915000), 0.88, new Dictionary<TransmitterID, double>());

            // The iQA is not open, so enabling its first synth throws before any point is set.
            Assert.Throws<Gardezo.Platform.ConnectionException>(() => iqa.Sweeper.StartDTPCalibration(sweep));

            // Opening with FileShare.None fails while another handle holds the file, so this
            // succeeds only if the failed calibration closed its log.
            new FileStream(iqa.Sweeper.LogFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
        finally
        {
            // The RTF is closed before the directory is deleted.
            rtf.Close();
            Directory.Delete(dir, true);
        }
    }
}
