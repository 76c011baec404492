/*
 * Unit tests for CaaCore helpers: CRC64 chaining across calls, ActionQueue ordering and error
 * reporting, MovingAverage windowing, and SweepData reading saved XML in frequency mode and time
 * mode. The ActionQueue test waits on an event set by the last queued action, because it cannot
 * assume the queue has run the actions by the time Add returns.
 */
using Gardezo.CaaCore;

namespace CaaCore.Tests;

public class UtilityTests
{
    [Fact]
    public void Crc64CarriesStateAcrossUpdatesAndSeesOneBitChange()
    {
        byte[] data = System.Text.Encoding.ASCII.GetBytes("123456789");
        // Update on a fresh instance returns the CRC of the whole buffer in one call.
        var whole = new CRC64().Update(data, (ulong)data.Length);

        var parts = new CRC64();
        parts.Update(data, 4);
        // The first four bytes go through the array overload and the other five one at a time; the
        // result matches only if the running CRC carries over between calls.
        foreach (var b in data.Skip(4)) parts.Update(b);
        Assert.Equal(whole, parts.CRC);

        // Flips the lowest bit of the fourth byte; a single-bit change must alter the checksum.
        data[3] ^= 0x01;
        Assert.NotEqual(whole, new CRC64().Update(data, (ulong)data.Length));
        Assert.NotEqual(0UL, whole);
    }

    [Fact]
    public void ActionQueueRunsInOrderAndReportsAThrowingActionWithoutStopping()
    {
        var queue = new ActionQueue();
        var seen = new List<int>();
        Exception? reported = null;
        var done = new ManualResetEventSlim();
        // A throwing action is reported through this event, with the exception as ExceptionObject,
        // instead of ending the queue.
        queue.UnhandledException += (s, e) => reported = (Exception)e.ExceptionObject;

        queue.Add(() => seen.Add(1));
        queue.Add(() => throw new InvalidOperationException("boom"));
        queue.Add(() => seen.Add(2));
        queue.Add(() => done.Set());

        // Actions run in order, so once done is set, the throwing action and its report have
        // already happened.
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { 1, 2 }, seen);
        Assert.Equal("boom", reported?.Message);
    }

    [Fact]
    public void MovingAverageDropsTheOldestSampleOnceFull()
    {
        var average = new MovingAverage(3);
        average.AddSample(1);
        average.AddSample(2);
        Assert.False(average.Full);
        Assert.Equal(1.5m, average.Average);
        average.AddSample(3);
        average.AddSample(10);
        Assert.True(average.Full);
        Assert.Equal(3, average.Count);
        // The fourth sample pushes out the first: (2 + 3 + 10) / 3 = 5, while Count stays at the
        // capacity of 3.
        Assert.Equal(5m, average.Average);
    }

    [Fact]
    public void SavedSweepReadsItsFrequenciesAndTimesUnderACommaDecimalCulture()
    {
        const string xml = "<SweepData><Sample><Frequency_kHz>1500000.5</Frequency_kHz><Time_ms>12.5</Time_ms></Sample></SweepData>";
        var comma = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // With a comma as the decimal separator and a dot as the group separator, a parse that
        // followed the current culture would not read "1500000.5" as a fraction, so this checks
        // that SweepData parses independently of culture.
        System.Globalization.CultureInfo.CurrentCulture = comma;
        try
        {
            var data = new SweepData();
            data.Read(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));
            Assert.Equal(new[] { 1500000.5 }, data.Frequencies_kHz);
            Assert.Equal(new[] { 12.5 }, data.Times_ms);
        }
        finally
        {
            // CurrentCulture is set per thread, so it is restored to keep later tests on this
            // thread unaffected.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void SavedTimeSweepWithOneFrequencyReadsBackInTimeMode()
    {
        // A time sweep keeps one frequency (Frequencies_kHz[0]) and one time per point.
        const string xml = "<SweepData><ADCMode>Port3</ADCMode>"
            + "<Sample><Frequency_kHz>1800000</Frequency_kHz><Time_ms>0</Time_ms><RawValues><double>1</double></RawValues></Sample>"
            + "<Sample><Time_ms>100</Time_ms><RawValues><double>2</double></RawValues></Sample>"
            + "<Sample><Time_ms>200</Time_ms><RawValues><double>3</double></RawValues></Sample></SweepData>";
        var data = new SweepData();
        data.Read(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));
        // Only the first sample carries a frequency and the later ones give just a time, so the
        // result has one frequency and three times.
        Assert.True(data.TimeMode);
        Assert.Equal(3, data.Count);
        Assert.Equal(new[] { 1800000.0 }, data.Frequencies_kHz);
        Assert.Equal(new[] { 0.0, 100, 200 }, data.Times_ms);
    }
}
