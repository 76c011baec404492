using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Iva;
using Gardezo.Platform.ProtoMan;

namespace CaaCore.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task DiscoveredIvaConnectsLoadsConfigurationAndCalibrationAndReportsItsIdentity()
    {
        var sim = new SimulatedAnalyser();
        sim.Device.Features = 0x05;
        var caa = await sim.ConnectAsync();
        try
        {
            Assert.IsType<Iva>(caa);
            // A completed connect registers the analyser in CaaManager.Caas under the simulator's
            // identifier.
            Assert.Same(caa, CaaManager.Caas[sim.Identifier]);
            Assert.Equal(CaaState.Connected, caa.State);
            Assert.True(caa.IsConnected);
            Assert.Equal(10700, caa.IntermediateFrequency_kHz);
            Assert.True(caa.FactoryCalibration.IsValid);
            Assert.Equal(Gardezo.CaaCore.Enums.Features.ChannelPower | Gardezo.CaaCore.Enums.Features.PimFinder, caa.GetFeatures());

            Assert.Equal("1234567", await caa.GetSerialNumberAsync());
            Assert.Equal("iVA-100", await caa.GetConfigModelNumberAsync());
            await caa.SetBuildStandardAsync("C");
            Assert.Equal("C", await caa.GetBuildStandardAsync());
        }
        finally
        {
            await caa.DisconnectAsync();
        }
        // Checked after the finally, so disconnect must leave the state at Disconnected.
        Assert.Equal(CaaState.Disconnected, caa.State);
    }

    [Fact]
    public async Task FirmwareOlderThanTheRequiredVersionStopsTheConnectForAnUpgrade()
    {
        // The bundled images are version 0.0.0, so they never ask a connected analyser to update.
        Assert.Equal(new Version(0, 0, 0), CaaResources.Firmware[(DeviceType.Iva, "iVA-0727")].version);
        Assert.Equal(new Version(0, 0, 0), CaaResources.Firmware[(DeviceType.Iwa, "iWA-0140")].version);

        var sim = new SimulatedAnalyser();
        // Requires version 999.0 with updateIfNewer, which the simulated firmware can never meet.
        var caa = await SimulatedAnalyser.ConnectAsync(sim.Identifier, DeviceType.Iva, sim.Device.Listen,
            c => c.ConnectAsync(c.ConnectionOptions[ConnectionType.Simulation], new Version(999, 0), updateIfNewer: true));
        try
        {
            Assert.Equal(CaaState.FwRequiresUpgrade, caa.State);
            // The connect stops before polling starts and leaves the analyser waiting for an
            // upgrade.
            Assert.False(caa.Polling);
        }
        finally
        {
            await caa.DisconnectAsync();
        }
    }

    [Fact]
    public void DiscoveryIgnoresForeignNamesAndReportsUnknownDevices()
    {
        var unknown = new List<string>();
        CaaManager.UnknownDeviceEventHandler onUnknown = id => unknown.Add(id);
        CaaManager.UnknownDeviceAdded += onUnknown;
        try
        {
            var factory = new SimulatedStreamFactory("discovery-test");
            // A name that is not an analyser's is dropped: it is neither registered nor reported
            // as unknown.
            CaaManager.AddConnection(factory, "printer", DeviceType.Iva, ConnectionType.Simulation, "Stream=discovery-test;Host=printer");
            // Substring keeps the first 12 of 13 characters, "TX1002399999", which is the one id
            // reported as unknown.
            CaaManager.AddConnection(factory, "TX10023999999".Substring(0, 12), DeviceType.Unknown, ConnectionType.Simulation, "Stream=discovery-test;Host=x");
            Assert.False(CaaManager.Caas.ContainsKey("printer"));
            Assert.Equal(new[] { "TX1002399999" }, unknown);
        }
        finally
        {
            // UnknownDeviceAdded is static, so the handler must be removed or it would collect ids
            // from later tests.
            CaaManager.UnknownDeviceAdded -= onUnknown;
        }
    }

    [Fact]
    public void CaaManagerDiscoversThroughAProtomanStreamFactoryAndTakesItsStreams()
    {
        var id = SimulatedAnalyser.NextIdentifier();
        // A simulated stream for the id is accepted before discovery, so discovery has a device to
        // find.
        new Gardezo.Platform.Protoman.SimulatedStream($"Host={id}").Accept();
        var factory = new Gardezo.Platform.Protoman.SimulatedStreamFactory("protoman-factory-test");
        var unknown = new List<string>();
        CaaManager.UnknownDeviceEventHandler onUnknown = unknown.Add;
        CaaManager.UnknownDeviceAdded += onUnknown;
        try
        {
            CaaManager.AddStreamFactory(factory);
            CaaManager.StartDiscovery(factory.Name);
            Assert.Contains(id, unknown);
            // Registering the factory makes it reachable by name, and Create hands out that
            // factory's own stream type.
            var stream = CaaManager.StreamFactories[factory.Name].Create(new ConnectionParameters($"Stream={factory.Name};Host={id}"));
            Assert.IsType<Gardezo.Platform.Protoman.SimulatedStream>(stream);
        }
        finally
        {
            CaaManager.UnknownDeviceAdded -= onUnknown;
        }
    }
}
