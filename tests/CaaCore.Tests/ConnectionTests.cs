/*
 * Exercises the analyser library against simulated devices: connecting, the firmware version gate,
 * a firmware upload whose bootloader fails verification, and discovery through the static
 * CaaManager. The connection tests connect a SimulatedAnalyser, make their assertions, and
 * disconnect in a finally block so that disconnection happens even when an assertion fails. The
 * discovery tests add a handler to the static UnknownDeviceAdded event and remove it in finally.
 * The upload test builds its firmware image in memory with WriteSection.
 */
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
            // The connected instance is registered in CaaManager.Caas under the simulator's
            // identifier.
            Assert.Same(caa, CaaManager.Caas[sim.Identifier]);
            Assert.Equal(CaaState.Connected, caa.State);
            Assert.True(caa.IsConnected);
            Assert.Equal(10700, caa.IntermediateFrequency_kHz);
            Assert.True(caa.FactoryCalibration.IsValid);
            // GetFeatures turns the Features value set on the simulated device into the
            // ChannelPower and PimFinder flags.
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
        // This check sits after the finally block, so it sees the state left by DisconnectAsync.
        Assert.Equal(CaaState.Disconnected, caa.State);
    }

    [Fact]
    public async Task FirmwareOlderThanTheRequiredVersionStopsTheConnectForAnUpgrade()
    {
        // The bundled images are version 0.0.0, so they never ask a connected analyser to update.
        Assert.Equal(new Version(0, 0, 0), CaaResources.Firmware[(DeviceType.Iva, "iVA-0727")].version);
        Assert.Equal(new Version(0, 0, 0), CaaResources.Firmware[(DeviceType.Iwa, "iWA-0140")].version);

        var sim = new SimulatedAnalyser();
        // The connect delegate requires version 999.0 with updateIfNewer set, which is newer than
        // the simulated firmware, so the connect stops at FwRequiresUpgrade and polling never
        // starts.
        var caa = await SimulatedAnalyser.ConnectAsync(sim.Identifier, DeviceType.Iva, sim.Device.Listen,
            c => c.ConnectAsync(c.ConnectionOptions[ConnectionType.Simulation], new Version(999, 0), updateIfNewer: true));
        try
        {
            Assert.Equal(CaaState.FwRequiresUpgrade, caa.State);
            Assert.False(caa.Polling);
        }
        finally
        {
            await caa.DisconnectAsync();
        }
    }

    /// <summary>
    /// Section layout: a 1-byte name length, the ASCII name, an 8-byte zero, an 8-byte data length,
    /// a byte 1, then the data. BinaryWriter writes little-endian, so "Boot" with 3 data bytes
    /// takes 1+4+8+8+1+3 = 25 bytes.
    /// </summary>
    static void WriteSection(BinaryWriter w, string name, byte[] data)
    {
        w.Write((byte)name.Length);
        w.Write(System.Text.Encoding.ASCII.GetBytes(name));
        w.Write(0UL);
        w.Write((ulong)data.Length);
        w.Write((byte)1);
        w.Write(data);
    }

    [Fact]
    public async Task BootloaderThatNeverVerifiesIsGivenUpAndTheProgramImageStillUpdates()
    {
        var image = new MemoryStream();
        using (var w = new BinaryWriter(image, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // A 20-byte header whose model string starts at offset 4; every other byte is zero.
            var header = new byte[20];
            System.Text.Encoding.ASCII.GetBytes("iVA-0727").CopyTo(header, 4);
            WriteSection(w, "Header", header);
            WriteSection(w, "BootData", new byte[] { 0, 0, (byte)'1', (byte)'.', (byte)'2', 0xff });
            WriteSection(w, "Boot", new byte[] { 1, 2, 3 });
            WriteSection(w, "ProgramCode2", new byte[] { 4, 5, 6 });
        }
        // The stream is rewound so the upload reads the image from its first section.
        image.Position = 0;

        var sim = new SimulatedAnalyser();
        // The simulated device reports a bad checksum for the bootloader section, so verifying
        // that section never succeeds.
        sim.Device.BadChecksum.Add(Gardezo.CaaCore.IvaProtoMan.MemorySection.Bootloader);
        var caa = await sim.ConnectAsync();
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // thread that raises the event.
        var uploaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        caa.FirmwareUploaded += (s, e) => uploaded.TrySetResult();
        // Whichever event comes first settles the task; the Try methods ignore any later call.
        caa.Error += (s, e) => uploaded.TrySetException(e.Exception);
        try
        {
            await caa.FirmwareUploadAsync(image, reconnect: false, updateBootloader: true).WaitAsync(TimeSpan.FromSeconds(90));
            await uploaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Twelve bootloader verifications show the retries ran out, and the IVTJump
            // verification shows the upload carried on with the program image.
            Assert.Equal(12, sim.Device.Verified.Count(s => s == Gardezo.CaaCore.IvaProtoMan.MemorySection.Bootloader));
            Assert.Contains(Gardezo.CaaCore.IvaProtoMan.MemorySection.IVTJump, sim.Device.Verified);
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
            // The name "printer" is not taken as an analyser, so nothing is registered under it.
            CaaManager.AddConnection(factory, "printer", DeviceType.Iva, ConnectionType.Simulation, "Stream=discovery-test;Host=printer");
            // Substring keeps 12 characters, "TX1002399999"; with DeviceType.Unknown the name is
            // reported through UnknownDeviceAdded, exactly once.
            CaaManager.AddConnection(factory, "TX10023999999".Substring(0, 12), DeviceType.Unknown, ConnectionType.Simulation, "Stream=discovery-test;Host=x");
            Assert.False(CaaManager.Caas.ContainsKey("printer"));
            Assert.Equal(new[] { "TX1002399999" }, unknown);
        }
        finally
        {
            // The handler is removed from the static event so that later tests do not run it.
            CaaManager.UnknownDeviceAdded -= onUnknown;
        }
    }

    [Fact]
    public void CaaManagerDiscoversThroughAProtomanStreamFactoryAndTakesItsStreams()
    {
        var id = SimulatedAnalyser.NextIdentifier();
        // A simulated stream for the new identifier is created and accepted, so the discovery
        // below can find it.
        new Gardezo.Platform.Protoman.SimulatedStream($"Host={id}").Accept();
        var factory = new Gardezo.Platform.Protoman.SimulatedStreamFactory("protoman-factory-test");
        var unknown = new List<string>();
        CaaManager.UnknownDeviceEventHandler onUnknown = unknown.Add;
        CaaManager.UnknownDeviceAdded += onUnknown;
        try
        {
            CaaManager.AddStreamFactory(factory);
            CaaManager.StartDiscovery(factory.Name);
            // The check follows StartDiscovery with no wait, so the identifier must already have
            // been reported by the time the call returns.
            Assert.Contains(id, unknown);
            // Creating through the registered factory returns the factory's own stream type.
            var stream = CaaManager.StreamFactories[factory.Name].Create(new ConnectionParameters($"Stream={factory.Name};Host={id}"));
            Assert.IsType<Gardezo.Platform.Protoman.SimulatedStream>(stream);
        }
        finally
        {
            CaaManager.UnknownDeviceAdded -= onUnknown;
        }
    }
}
