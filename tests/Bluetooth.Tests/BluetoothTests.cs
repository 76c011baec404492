using Gardezo.Bluetooth.Windows;
using Gardezo.Platform.ProtoMan;

namespace Bluetooth.Tests;

/// <summary>Classic Bluetooth over the 32feet stand-in, which has no radio and finds no device.</summary>
public class BluetoothStreamFactoryTests
{
    private static readonly Guid Spp = Guid.Parse("00001101-0000-1000-8000-00805F9B34FB");

    [Fact]
    public async Task Discovery_WithNoDevice_ReportsNothing()
    {
        var factory = new BluetoothStreamFactory("bt", Spp, "^iWA");
        var discovered = new List<string>();
        factory.DeviceDiscovered += (f, id, type, connection, parameters) => discovered.Add(id);
        factory.DeviceUndiscovered += (f, id, connection) => discovered.Add("-" + id);

        factory.StartDiscovery();
        await Task.Delay(500);
        factory.StopDiscovery();

        Assert.Empty(discovered);
        Assert.False(factory.RemoveDiscoveredDevice(new ConnectionParameters("Stream=bt;DeviceName=iWA-1")));
        Assert.Empty(discovered);
    }

    [Fact]
    public void Stream_OpenWithNoDevice_FailsAndStaysClosed()
    {
        var factory = new BluetoothStreamFactory("bt", Spp);
        var stream = factory.Create(new ConnectionParameters($"Stream=bt;DeviceAddress=00:11:22:33:44:55;ServiceUuid={Spp};DeviceName=iWA-1"));

        var error = Assert.Throws<Exception>(stream.Open);
        Assert.StartsWith("Connection Failed", error.Message);
        Assert.False(stream.IsOpen());
        Assert.Equal(0, stream.Read(new byte[4], 0, 4));
        stream.Write(new byte[] { 1 }, 0, 1);
        stream.Close();
    }
}
