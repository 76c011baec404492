/*
 * Tests the older AISG modem controllers against LoopModem, which replaces the serial hardware
 * with an in-memory stream. Every write is recorded in Written. When Echo is set, the first
 * EchoBytes bytes of each write, passed through Corrupt, are queued for reading and a new thread
 * signals that data is available. Mode sets are kept in order in Modes. The tests check each
 * controller's pass or fail result, the bytes and modes it used, and that it closed the modem
 * afterwards.
 */
using Gardezo.AISGModem;
using Gardezo.AisgLibrary;
using Mirotix.AISG.Library;

namespace OlderAisg.Tests;

/// <summary>
/// A modem of the older set whose stream the test drives: what the controller writes is kept and,
/// when Echo is set, comes back (through Corrupt) on another thread as from a looped line.
/// </summary>
sealed class LoopModem : AISGModem
{
    public bool Echo { get; set; }
    /// <summary>
    /// Applied to each echoed byte; the default returns it unchanged.
    /// </summary>
    public Func<byte, byte> Corrupt { get; set; } = b => b;
    /// <summary>
    /// Counted per Write call; int.MaxValue echoes every byte.
    /// </summary>
    public int EchoBytes { get; set; } = int.MaxValue;
    /// <summary>
    /// Returned by PowerGood, so the transmit-level test decides the result through it.
    /// </summary>
    public bool Good { get; set; }
    public List<byte> Written { get; } = new();
    public List<InterfaceMode> Modes { get; } = new();
    /// <summary>
    /// Open sets a stream and Close clears it, so the tests use this to check that the controller
    /// closed the modem.
    /// </summary>
    public bool IsOpen => Stream != null;
    private readonly Queue<byte> _received = new();

    /// <summary>
    /// The getter returns the last mode set, or the enum's default if none was set.
    /// </summary>
    public override InterfaceMode Mode { get => Modes.LastOrDefault(); set { lock (Modes) Modes.Add(value); } }
    public override bool PowerGood => Good;
    // Stale input is dropped on open, as SerialModem.Open does.
    public override void Open() { lock (_received) _received.Clear(); Stream = new LoopStream(this); }
    public override void Close() => Stream = null;

    private sealed class LoopStream(LoopModem modem) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// Returns only what is already queued, possibly zero bytes, and never waits for more.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (modem._received)
            {
                int n = 0;
                while (n < count && modem._received.Count > 0) buffer[offset + n++] = modem._received.Dequeue();
                return n;
            }
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Copies the slice so the record keeps these bytes even if the caller reuses its
            // buffer.
            var data = buffer.Skip(offset).Take(count).ToArray();
            lock (modem.Written) modem.Written.AddRange(data);
            if (!modem.Echo) return;
            lock (modem._received) foreach (var b in data.Take(modem.EchoBytes)) modem._received.Enqueue(modem.Corrupt(b));
            // A thread of its own, as a busy thread pool could hold the echo past the controller's 500 ms window.
            new Thread(modem.FireDataAvailable).Start();
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

public class ModemTestControllerTests
{
    /// <summary>
    /// AISGLog is created through its non-public constructor by reflection.
    /// </summary>
    private static AISGLog NewLog() => (AISGLog)Activator.CreateInstance(typeof(AISGLog), nonPublic: true)!;

    [Theory]
    [InlineData(LoopBackTestController.TestLevel.Minus12dBm, true, false, true)]   // pattern comes back intact
    [InlineData(LoopBackTestController.TestLevel.Minus12dBm, true, true, false)]   // a corrupted byte
    [InlineData(LoopBackTestController.TestLevel.Minus12dBm, false, false, false)] // nothing comes back
    [InlineData(LoopBackTestController.TestLevel.Minus18dBm, false, false, true)]  // -18 dBm must stay below detection
    [InlineData(LoopBackTestController.TestLevel.Minus18dBm, true, false, false)]
    public void LoopBack_passes_by_level_and_echo(LoopBackTestController.TestLevel level, bool echo, bool corrupt, bool passes)
    {
        // Corruption turns 0x08 into 0x09; 0x08 is in the pattern, so exactly one echoed byte
        // differs.
        var modem = new LoopModem { Echo = echo, Corrupt = corrupt ? b => b == 0x08 ? (byte)0x09 : b : b => b };
        Assert.Equal(passes, new LoopBackTestController().Test(modem, level, NewLog()));
        Assert.Equal(level == LoopBackTestController.TestLevel.Minus12dBm ? InterfaceMode.Loop12dBm : InterfaceMode.Loop18dBm, modem.Mode);
        // Three 0x55 bytes, a single set bit moving from 0x01 to 0x80, then three zeros: 14 bytes
        // whether or not anything comes back.
        Assert.Equal(new byte[] { 0x55, 0x55, 0x55, 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, 0x00, 0x00, 0x00 }, modem.Written);
        // The controller closes the modem after the test in every case.
        Assert.False(modem.IsOpen);
    }

    [Fact]
    public void LoopBack_judges_each_run_on_its_own_full_echo()
    {
        var modem = new LoopModem { Echo = true };
        Assert.True(new LoopBackTestController().Test(modem, LoopBackTestController.TestLevel.Minus12dBm, NewLog()));
        // A second run on the same modem reads its own echo, not the first run's handler.
        Assert.True(new LoopBackTestController().Test(modem, LoopBackTestController.TestLevel.Minus12dBm, NewLog()));
        // Each write now echoes only its first four bytes.
        modem.EchoBytes = 4; // only the start of the pattern comes back
        Assert.False(new LoopBackTestController().Test(modem, LoopBackTestController.TestLevel.Minus12dBm, NewLog()));
    }

    [Fact]
    public void LoopBack_spectrum_preamble_goes_out_in_spectrum_mode_first()
    {
        var modem = new LoopModem { Echo = true };
        Assert.True(new LoopBackTestController().Test(modem, LoopBackTestController.TestLevel.Minus12dBm, NewLog(), true));
        Assert.Equal(new[] { InterfaceMode.SpectrumTest, InterfaceMode.Loop12dBm }, modem.Modes);
        // Three times 15 bytes before the 14-byte pattern, 59 bytes in all.
        Assert.Equal(3 * 15 + 14, modem.Written.Count);
        Assert.Equal(0x7E, modem.Written[0]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TransmitLevel_reports_power_good_while_filling_in_spectrum_mode(bool good)
    {
        var modem = new LoopModem { Good = good };
        Assert.Equal(good, new TransmitLevelTestController().Test(modem, NewLog()));
        Assert.Equal(InterfaceMode.SpectrumTest, modem.Mode);
        // At least 100 bytes went out, all of them zero.
        Assert.True(modem.Written.Count >= 100 && modem.Written.All(b => b == 0x00));
        Assert.False(modem.IsOpen);
    }

    [Fact]
    public void Spectrum_sends_the_pattern_until_stopped()
    {
        var modem = new LoopModem();
        var spectrum = new SpectrumTestController(modem, NewLog());
        spectrum.Start(SpectrumTestController.TestData.Alternating);
        // SpinUntil gives up after five seconds without failing; the count assertion below then
        // reports the shortfall.
        SpinWait.SpinUntil(() => { lock (modem.Written) return modem.Written.Count >= 1000; }, TimeSpan.FromSeconds(5));
        spectrum.Stop();
        Assert.Equal(InterfaceMode.SpectrumTest, modem.Mode);
        // Alternating data writes only 0x55 bytes.
        lock (modem.Written) Assert.True(modem.Written.Count >= 1000 && modem.Written.All(b => b == 0x55));
        Assert.False(modem.IsOpen);
    }
}
