/*
 * Checks that a classic Bluetooth stream, built by the factory from a connection string, fails to
 * open when no device answers. The failure message must start with "Connection Failed", and the
 * stream must report itself closed afterwards.
 */
using Gardezo.Bluetooth.Windows;
using Gardezo.Platform.ProtoMan;

namespace Bluetooth.Tests;

/// <summary>Classic Bluetooth over the 32feet stand-in, which has no radio.</summary>
public class BluetoothStreamFactoryTests
{
    private static readonly Guid Spp = Guid.Parse("00001101-0000-1000-8000-00805F9B34FB");

    [Fact]
    public void Stream_OpenWithNoDevice_FailsAndStaysClosed()
    {
        var factory = new BluetoothStreamFactory("bt", Spp);
        var stream = factory.Create(new ConnectionParameters($"Stream=bt;DeviceAddress=00:11:22:33:44:55;ServiceUuid={Spp};DeviceName=iWA-1"));

        // Assert.Throws matches only the exact type Exception here.
        var error = Assert.Throws<Exception>(stream.Open);
        Assert.StartsWith("Connection Failed", error.Message);
        Assert.False(stream.IsOpen());
    }
}
