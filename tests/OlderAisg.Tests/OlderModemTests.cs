/*
 * Checks that setting SerialModem.Mode switches the serial port's RTS and DTR lines, using a port
 * name that does not exist.
 */
using System.IO.Ports;
using Gardezo.AISGModem;

namespace OlderAisg.Tests;

/// <summary>The older Gardezo.AISGModem set, with no device or port present.</summary>
public class OlderModemTests
{
    /// <summary>
    /// Exposes m_port so the test can read the line states.
    /// </summary>
    private sealed class LinesModem(string name) : SerialModem(name)
    {
        public SerialPort Port => m_port;
    }

    [Theory]
    [InlineData(InterfaceMode.Normal, true, true)]
    [InlineData(InterfaceMode.Loop12dBm, false, true)]
    [InlineData(InterfaceMode.Loop18dBm, true, false)]
    [InlineData(InterfaceMode.SpectrumTest, false, false)]
    public void SerialModem_mode_sets_the_rts_and_dtr_lines(InterfaceMode mode, bool rts, bool dtr)
    {
        // Starting from SpectrumTest, whose row has both lines off, means the change to each mode
        // must set the lines itself.
        var modem = new LinesModem("/dev/ttyAISG-none") { Mode = InterfaceMode.SpectrumTest };
        modem.Mode = mode;
        Assert.Equal((mode, rts, dtr), (modem.Mode, modem.Port.RtsEnable, modem.Port.DtrEnable));
        // An undefined mode value throws and leaves the previous mode in place.
        Assert.Throws<ArgumentOutOfRangeException>(() => modem.Mode = (InterfaceMode)9);
        Assert.Equal(mode, modem.Mode);
    }
}
