/*
 * Exercises the modem classes with no hardware attached. Opening an interface or modem that finds
 * no device must throw and leave nothing open. The serial modem's interface mode must set its RTS
 * and DTR lines, and a bus modem must refuse FillTxBuffer with a message.
 */
using Gardezo.AisgLibrary;
using Gardezo.AisgModem;

namespace Aisg.Tests;

public class ModemTests
{
    [Fact]
    public void Opening_a_missing_serial_port_fails_and_leaves_the_interface_closed()
    {
        // USB and FTDI initialisation are switched off, so Open has only the serial port type to
        // try.
        var iface = new AISGInterface(initUSB: false, initFTDI: false);
        Assert.ThrowsAny<Exception>(() => iface.Open(new DevicePort("/dev/ttyAISG-none", DevicePortType.Serial)));
        Assert.False(iface.Opened);
        Assert.Equal(DevicePortType.None, iface.ModemType);
    }

    [Fact]
    public void IBAModem_with_no_device_fails_to_open()
    {
        var modem = new IBAModem("FT-NONE");
        Assert.ThrowsAny<Exception>(() => modem.Open());
        Assert.Null(modem.Stream);
    }

    [Theory]
    [InlineData(InterfaceMode.Normal, true, true)]
    [InlineData(InterfaceMode.Loop12dBm, false, true)]
    [InlineData(InterfaceMode.Loop18dBm, true, false)]
    [InlineData(InterfaceMode.SpectrumTest, false, false)]
    public void SerialModem_mode_sets_the_rts_and_dtr_lines(InterfaceMode mode, bool rts, bool dtr)
    {
        // Starting from SpectrumTest means that in three of the four cases the setter changes the
        // mode, so the line states come from the setter and not from construction.
        var modem = new SerialModem("/dev/ttyAISG-none") { Mode = InterfaceMode.SpectrumTest };
        modem.Mode = mode;
        Assert.Equal(mode, modem.Mode);
        Assert.Equal(rts, modem.Port.RtsEnable);
        Assert.Equal(dtr, modem.Port.DtrEnable);
        // An out-of-range mode throws, and the assertion after it shows that the previous mode is
        // kept.
        Assert.Throws<ArgumentOutOfRangeException>(() => modem.Mode = (InterfaceMode)9);
        Assert.Equal(mode, modem.Mode);
    }

    [Fact]
    public void FillTxBuffer_is_refused_by_modems_without_a_transmit_count()
    {
        var modem = new BusModem();
        modem.Open();
        // Assert.Throws matches only the exact type Exception, not a subclass of it.
        var ex = Assert.Throws<Exception>(() => modem.FillTxBuffer(0x55, 10, 4));
        Assert.Contains("does not support FillTxBuffer", ex.Message);
    }
}
