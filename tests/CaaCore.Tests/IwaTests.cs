/*
 * Connects a SimulatedIwa through the SimulatedAnalyser helper with a generated reverse-power
 * calibration. The first test checks what the connected Iwa reads from the device, what it writes
 * back and which sweep setup reaches the device. The second checks that a power check leaves the
 * client session still answering requests.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iwa;
using Gardezo.CaaCore.Iwa.Calibration;
using Gardezo.Platform.ProtoMan;
using Range = Gardezo.Platform.Range;

namespace CaaCore.Tests;

public class IwaTests
{
    /// <summary>
    /// Builds a factory calibration with two reverse-power points at each of two frequencies on
    /// both injection sides. The result is saved to a byte array for the simulated device to carry.
    /// </summary>
    static byte[] CalibrationFile()
    {
        var cal = new IwaFactoryCalibration();
        foreach (var side in new[] { LoInjectionSide.Low, LoInjectionSide.High })
            foreach (var f in new[] { 1_000_000.0, 2_000_000 })
            {
                // The two points per frequency, -30 dBm at raw 1000 and 10 dBm at raw 41000, form
                // a straight line of 1000 counts per dB.
                cal.ReversePowerData.AddPoint(side, f, -30, 1000, 1, 0, 28);
                cal.ReversePowerData.AddPoint(side, f, 10, 41000, 1, 0, 28);
            }
        var stream = new MemoryStream();
        cal.Save(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task DiscoveredIwaConnectsWithItsFilterBanksAndCalibrationAndTakesASweepSetup()
    {
        var id = SimulatedAnalyser.NextIdentifier();
        var device = new SimulatedIwa(id) { Calibration = CalibrationFile() };
        var caa = await SimulatedAnalyser.ConnectAsync(id, DeviceType.Iwa, device.Listen);
        try
        {
            var iwa = Assert.IsType<Iwa>(caa);
            Assert.Equal(CaaState.Connected, caa.State);
            Assert.True(caa.FactoryCalibration.IsValid);
            Assert.Equal(2, iwa.StimFilterBankCount);
            Assert.Equal(1, iwa.Lo1FilterBankCount);

            Assert.Equal("7654321", await caa.GetSerialNumberAsync());
            Assert.Equal("iWA-100", await caa.GetConfigModelNumberAsync());
            await caa.SetSerialNumberAsync("1111111");
            Assert.Equal("1111111", device.SerialNumber);

            // The sweeper rounds the step up to the configured 1 kHz resolution and sends Hz.
            await caa.Sweeper.SetupSweepAsync(InstrumentState.ReturnLoss,
                new Dictionary<SynthType, SynthOperation> { [SynthType.Stimulus] = SynthOperation.Enabled, [SynthType.LocalOsc] = SynthOperation.Enabled },
                new List<Range> { new Range(1_000_000, 1_100_000, 2.5) }, 1, LoInjectionSide.High);
            var sweep = device.Sweep!.Value;
            Assert.Equal(Gardezo.CaaCore.IwaProtoMan.InstrumentState.ReturnLoss, sweep.State);
            // kHz become Hz: 1_000_000 kHz is sent as 1_000_000_000 Hz.
            Assert.Equal(1_000_000_000UL, sweep.Ranges_Hz.Single().Start);
            Assert.Equal(1_100_000_000UL, sweep.Ranges_Hz.Single().Stop);
            // The 2.5 kHz step is rounded up to the next 1 kHz multiple, 3 kHz, and sent as 3000
            // Hz.
            Assert.Equal(3000u, sweep.Ranges_Hz.Single().Step);
            Assert.Equal(1u, sweep.Sweeps);
            Assert.Equal(Gardezo.CaaCore.IwaProtoMan.LOInjectionSide.HighSide, sweep.Side);
        }
        finally
        {
            await caa.DisconnectAsync();
        }
    }

    [Fact]
    public async Task CheckingPowerOfAConnectedIwaLeavesItsSessionAnswering()
    {
        var id = SimulatedAnalyser.NextIdentifier();
        var device = new SimulatedIwa(id) { Calibration = CalibrationFile() };
        var caa = await SimulatedAnalyser.ConnectAsync(id, DeviceType.Iwa, device.Listen);
        var client = Assert.IsType<Iwa>(caa).Client;
        try
        {
            // Each call has its own timeout, so a session that stops answering fails the test
            // instead of hanging it.
            Assert.True(await client.CheckPowerAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("7654321", await client.GetSerialNumberAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            await caa.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
}
