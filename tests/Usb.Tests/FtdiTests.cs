/*
 * Checks how FTDIDeviceInfo classifies devices and parses a USB device id. Also checks that FTUSB
 * hands out one shared instance per serial number, and that opening a stream to an absent device
 * fails with the driver's error.
 */
using Gardezo.FtdiSharp;
using Gardezo.Platform.Protoman;
using static Gardezo.FtdiSharp.FTDIDevices;

public class FtdiTests
{
    [Theory]
    [InlineData(@"USB\VID_2159&PID_0002\RT0001", "", DEVICE_TYPE.RTF)]
    [InlineData(@"USB\VID_2159&PID_0008\AC0001", "SI-1800", DEVICE_TYPE.UNKNOWN)]
    [InlineData(@"USB\VID_0403&PID_6001\FT0001", "si-1800", DEVICE_TYPE.BPIM_E_TR)]
    [InlineData(@"USB\VID_0403&PID_6001\FT0001", "FT232R USB UART", DEVICE_TYPE.UNKNOWN)]
    public void Device_is_classified_by_vendor_product_and_description(string deviceId, string productDescription, DEVICE_TYPE expected)
    {
        // The description match ignores case, since si-1800 still gives BPIM_E_TR. The same
        // description with 0x2159/0x0008 stays UNKNOWN.
        Assert.Equal(expected, new FTDIDeviceInfo(deviceId, "USB Serial Converter", productDescription, "").DeviceType);
    }

    [Fact]
    public void Device_id_gives_vid_pid_and_serial()
    {
        // The serial is everything after the last backslash, colon included.
        var device = new FTDIDeviceInfo(@"USB\VID_0403&PID_6001\A1B2:1", "", "", "");
        Assert.Equal((0x0403, 0x6001, "A1B2:1"), (device.VID, device.PID, device.SerialNumber));

        var hub = new FTDIDeviceInfo(@"USB\ROOT_HUB30", "", "SI-1800", "");
        // An id without VID and PID parts gives zeros and a null serial, yet the description alone
        // still classifies it.
        Assert.Equal((0, 0, null, DEVICE_TYPE.BPIM_E_TR), (hub.VID, hub.PID, hub.SerialNumber, hub.DeviceType));
    }

    [Fact]
    public void Streams_of_one_serial_share_one_device()
    {
        var ftusb = FTUSB.CreateBySerialNumber("SHARED01");
        Assert.Same(ftusb, FTUSB.CreateBySerialNumber("SHARED01"));
        // The index passed to CreateByDevice makes no difference when the serial matches an
        // existing instance.
        Assert.Same(ftusb, FTUSB.CreateByDevice(3, "SHARED01"));
        Assert.NotSame(ftusb, FTUSB.CreateBySerialNumber("SHARED02"));
    }

    [Fact]
    public void Opening_a_missing_device_raises_the_driver_error()
    {
        var stream = new FtUsbStreamFactory("FtUsb", DeviceType.Rtf).Create("Stream=FtUsb;SerialNumber=NODEV01");

        var ex = Assert.Throws<FTDIException>(() => stream.Open());
        // The message carries the status name and the failing function, and the next check expects
        // the serial as well.
        Assert.Contains("FT_DEVICE_NOT_FOUND in function FT_OpenEx", ex.Message);
        Assert.Contains("NODEV01", ex.Message);
        // A failed open must leave the stream closed.
        Assert.False(stream.IsOpen());
    }
}
