using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Gardezo.CaaCore;

namespace CaaCore.Tests;

public class BandwidthCalibratorTests
{
    [Fact]
    public async Task ACalibrationThatFailsPutsBackTheAdcSettingsAndPolling()
    {
        var sim = new SimulatedAnalyser();
        var caa = await sim.ConnectAsync();
        try
        {
            Assert.True(caa.Polling);
            // The iVA has no bandwidth-calibration state, so the sweep setup is refused after the
            // ADC settings were switched.
            await Assert.ThrowsAsync<ArgumentException>(() => new BandwidthCalibrator(caa).Measure(null, CancellationToken.None).ToTask().WaitAsync(TimeSpan.FromSeconds(30)));

            Assert.Equal((16, 3), (sim.Device.Adc.AverageFactor, sim.Device.Adc.DelaySamples));
            Assert.True(caa.Polling);
        }
        finally
        {
            await caa.DisconnectAsync();
        }
    }
}
