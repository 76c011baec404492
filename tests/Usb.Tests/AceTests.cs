/*
 * Tests the Tmp116 temperature-sensor driver against an in-memory I2C bus, then how bridge devices
 * are recognised and what opening an absent one does. Tmp116Bus plays the sensor: Write moves the
 * register pointer and, for three-byte writes, stores a value; Read returns the pointed register,
 * ORing the test's Flags into register 1. Driver gives that bus to Tmp116 as its I2C port and
 * throws for the other peripherals. Each sensor test gets a fresh sensor from InitialisedSensor,
 * which has already run Init.
 */
using Gardezo.AceDriver;
using Gardezo.McpUsb;

public class AceTests
{
    /// <summary>
    /// A TMP116 on the I2C bus: a register pointer set by the first written byte, 16-bit registers
    /// sent high byte first, and status flags (control bits 15..13) the test raises.
    /// </summary>
    private class Tmp116Bus : IMcpI2c
    {
        /// <summary>
        /// Init is expected to read these limits as 192 and -256 °C at 7.8125 m°C per count: 0x6000
        /// is 24576 counts, and 0x8000 read as signed is -32768.
        /// </summary>
        public readonly Dictionary<byte, ushort> Registers = new() { [0] = 0, [1] = 0x0220, [2] = 0x6000, [3] = 0x8000 };
        /// <summary>
        /// Added only to reads of register 1 and never stored, so the test can raise status bits
        /// without changing the stored control value.
        /// </summary>
        public ushort Flags;
        /// <summary>
        /// Records the last address written, which the Init test checks.
        /// </summary>
        public ushort Address;
        /// <summary>
        /// When set, both Write and Read return false.
        /// </summary>
        public bool Fail;
        private byte m_pointer;

        public bool SetSpeed(Mcp2221I2cSpeed speed) => true;

        public bool Write(ushort deviceAddress, ref byte[] buffer, uint bytesToWrite)
        {
            if (Fail) return false;
            Address = deviceAddress;
            // The first byte always selects the register, so a one-byte write only sets which
            // register the next Read returns.
            m_pointer = buffer[0];
            if (bytesToWrite == 3)
                Registers[m_pointer] = (ushort)(buffer[1] << 8 | buffer[2]);
            return true;
        }

        public bool Read(ushort deviceAddress, ref byte[] buffer, uint bytesToRead)
        {
            if (Fail) return false;
            ushort value = Registers[m_pointer];
            if (m_pointer == 1) value |= Flags;
            buffer[0] = (byte)(value >> 8);
            buffer[1] = (byte)value;
            return true;
        }
    }

    private class Driver : IMcpUsbDriver
    {
        public Tmp116Bus Bus = new();
        public IMcpI2c I2c => Bus;
        /// <summary>
        /// Open throws, so these tests pass only if Tmp116 never opens the driver itself; IsOpen
        /// always reports true.
        /// </summary>
        public void Open(McpDevice device) => throw new NotSupportedException();
        public bool IsOpen => true;
        public void Close() { }
        public int Vid => 0;
        public int Pid => 0;
        public string? SerialNumber => null;
        public string? ProductDescriptor => null;
        public string? ManufacturerDescriptor => null;
        public bool SetVidPid(int vid, int pid) => false;
        public bool SetSerialNumber(string? serialNumber) => false;
        public bool SetProductDescriptor(string? productDescriptor) => false;
        public bool SetManufacturerDescriptor(string? manufacturerDescriptor) => false;
        public IMcpAdc Adc => throw new NotSupportedException();
        public IMcpDac Dac => throw new NotSupportedException();
        public IMcpGpio Gpio => throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a sensor at the TmpVcc address with Conv1s and Avg8, runs Init and returns it
    /// together with its bus.
    /// </summary>
    private static (Tmp116, Tmp116Bus) InitialisedSensor(TmpMod mode = TmpMod.ModCc)
    {
        var driver = new Driver();
        var tmp = new Tmp116(driver, TmpAddress.TmpVcc, mode, TmpConv.Conv1s, TmpAvg.Avg8);
        tmp.Init();
        return (tmp, driver.Bus);
    }

    [Fact]
    public void Init_writes_the_control_register_and_reads_the_alarm_limits()
    {
        var (tmp, bus) = InitialisedSensor();

        Assert.Equal((ushort)TmpAddress.TmpVcc, bus.Address);
        // conversion 4 << 7, averaging 1 << 5, alert bit 2
        Assert.Equal(0x0224, bus.Registers[1]);
        Assert.Equal(192.0, tmp.HighAlarmVal);
        Assert.Equal(-256.0, tmp.LowAlarmVal);
    }

    [Theory]
    [InlineData(0x0C80, 25.0, 77.0)]
    [InlineData(0xFF80, -1.0, 30.2)]
    public void Temperature_register_converts_to_celsius_and_fahrenheit(int raw, double degC, double degF)
    {
        var (tmp, bus) = InitialisedSensor();
        // 0x0C80 is 3200 counts and is expected as 25.0 °C; 0xFF80 read as signed is -128 counts,
        // expected as -1.0 °C.
        bus.Registers[0] = (ushort)raw;
        // Bit 13 must be set, or no temperature is read, as the next test shows.
        bus.Flags = 1 << 13;

        tmp.ReadTemperatue();

        Assert.Equal(degC, tmp.TemperatureDegC);
        // Fahrenheit is compared to nine decimals because the conversion in floating point may not
        // be exact.
        Assert.Equal(degF, tmp.TemperatureDegF!.Value, 9);
    }

    [Fact]
    public void Temperature_is_read_only_when_a_conversion_is_ready()
    {
        var (tmp, bus) = InitialisedSensor();
        bus.Registers[0] = 0x0C80;

        tmp.ReadTemperatue();
        // Flags are zero here, so with bit 13 clear the reading is expected to stay null.
        Assert.Null(tmp.TemperatureDegC);

        var (shutDown, _) = InitialisedSensor(TmpMod.ModShutdown);
        // In shutdown mode a read is expected to throw and leave the temperature null.
        Assert.ThrowsAny<Exception>(() => shutDown.ReadTemperatue());
        Assert.Null(shutDown.TemperatureDegC);
    }

    [Fact]
    public void Alert_flags_raise_one_alarm_per_read()
    {
        var (tmp, bus) = InitialisedSensor();
        bus.Registers[0] = 0x0C80;
        var high = new List<double?>();
        var low = new List<double?>();
        tmp.HighAlarm += t => high.Add(t);
        tmp.LowAlarm += t => low.Add(t);

        // The first read sets bits 15, 14 and 13, and only the high alarm is expected to fire. The
        // second read clears bit 15, so the low alarm fires. Each list ends with one 25.0.
        bus.Flags = 0b111 << 13;
        tmp.ReadTemperatue();
        bus.Flags = 0b011 << 13;
        tmp.ReadTemperatue();

        Assert.Equal(new double?[] { 25.0 }, high);
        Assert.Equal(new double?[] { 25.0 }, low);
    }

    [Fact]
    public void Alarm_limits_are_written_in_sensor_counts_and_read_back()
    {
        var (tmp, bus) = InitialisedSensor();

        // 30.005 °C is 3840.64 counts. The register gets 3840 (0x0F00), and the returned value is
        // that count converted back, 30.0.
        Assert.Equal(30.0, tmp.SetHighAlarm(30.005));
        Assert.Equal(0x0F00, bus.Registers[2]);
        // -10.5 °C is exactly -1344 counts, stored in two's complement as 0xFAC0.
        Assert.Equal(-10.5, tmp.SetLowAlarm(-10.5));
        Assert.Equal(0xFAC0, bus.Registers[3]);
        Assert.Equal(-10.5, tmp.ReadLowAlarm());
    }

    [Fact]
    public void Init_fails_when_the_sensor_does_not_answer()
    {
        var driver = new Driver();
        driver.Bus.Fail = true;
        var tmp = new Tmp116(driver, TmpAddress.TmpGnd, TmpMod.ModCc, TmpConv.Conv15ms, TmpAvg.AvgNone);

        // A failed bus transfer must surface as AceException rather than as a silent false.
        Assert.Throws<AceException>(() => tmp.Init());
    }

    [Theory]
    [InlineData(0x2159, 0x08, true, true, "[ACE] A1")]
    [InlineData(0x04D8, 0xDD, true, false, "[MCP] A1")]
    [InlineData(0x04D8, 0x08, true, false, "[MCP] A1")]
    [InlineData(0x2159, 0xDD, false, false, "[MCP] A1")]
    public void Bridge_chips_are_recognised_by_vid_and_pid(int vid, int pid, bool isMcp, bool isAce, string text)
    {
        // 0x2159 with pid 0x08 is both MCP and ACE. 0x04D8 is MCP with either pid. 0x2159 with
        // another pid is neither, yet ToString still uses the [MCP] prefix.
        var device = new McpDevice(vid, pid, "A1", null, null);
        Assert.Equal((isMcp, isAce, text), (device.IsMcp, device.IsAce, device.ToString()));
    }

    [Fact]
    public void Opening_a_missing_bridge_fails_with_device_not_found()
    {
        // Uses the real driver and expects no bridge with this serial to be attached.
        var driver = Factories.CreateMcpUsbDriver();

        var ex = Assert.Throws<Exception>(() => driver.Open(new McpDevice(0x2159, 0x08, "ACE0001", null, null)));
        // The message is expected to name the status enum member.
        Assert.Contains(nameof(McpStatus.McpStatusErrDeviceNotFound), ex.Message);
        Assert.False(driver.IsOpen);
        Assert.Null(driver.SerialNumber);
    }
}
