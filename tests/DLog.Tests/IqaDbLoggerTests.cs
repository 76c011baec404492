/*
 * Runs an Iqa over a fake device with the power-on-reset alarm set, plus an IqaDbLogger writing
 * through a LogManager. It then polls the database until the alarm, an HPA event and an IQA poll
 * row all appear. A static constructor registers the simulated stream factory by reflection, and
 * each instance works in its own temporary directory, removed on Dispose.
 */
using System.Data.SQLite;
using Gardezo.DLog;
using Gardezo.IqaCore;
using Gardezo.IqaLogger;
using Gardezo.Platform.Protoman;
using IqaCore.Tests;

namespace DLog.Tests;

public sealed class IqaDbLoggerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("iqalog").FullName;

    /// <summary>
    /// A static constructor runs once for the class before its first use, so the factory is added
    /// only once.
    /// </summary>
    static IqaDbLoggerTests()
    {
        // 006 registers its stream factories in the internal PollingClient; add the simulated one.
        typeof(Iqa).Assembly.GetType("Gardezo.IqaCore.PollingClient")!.GetMethod("AddStreamFactory")!
            .Invoke(null, new object[] { new SimulatedStreamFactory("IqaSim") });
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static List<string> Column(string file, string sql)
    {
        using var connection = new SQLiteConnection("Data Source=" + file);
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
            values.Add(Convert.ToString(reader.GetValue(0))!);
        return values;
    }

    private static bool Logged(string file)
    {
        try
        {
            // All three queries must succeed in one call; until the logger has written the rows,
            // the loop keeps asking.
            return Column(file, "SELECT Alarm FROM Alarms").Contains("IQA.PowerOnReset")
                && Column(file, "SELECT Event FROM \"HPA.Tx1.Events\"").Contains("HPA 1 OFF")
                && Column(file, "SELECT PollInterval_ms FROM IQA").Count > 0;
        }
        catch (SQLiteException)
        {
            return false; // the writer holds the database: look again
        }
    }

    [Fact]
    public void IqaInfoEventsLandAsRows()
    {
        var device = FakeIqa.Start("iqa-logger");
        device.Alarms = (ushort)IqaAlarmId.PowerOnReset;
        var iqa = new Iqa(null!, null!, null!);
        var manager = new LogManager(Path.Combine(_dir, "iqa.db")) { ItemsPerTransaction = 50 };
        var logger = new IqaDbLogger(iqa, manager);
        logger.Start();
        iqa.Open("Stream=IqaSim;Host=iqa-logger");
        try
        {
            // The database is found by the iqa-*.db pattern rather than the name given to
            // LogManager, and Single requires exactly one such file.
            string file = Directory.GetFiles(_dir, "iqa-*.db").Single();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!Logged(file))
            {
                // Gives up after ten seconds with a message instead of looping forever.
                Assert.True(DateTime.UtcNow < until, "iQA events were not logged");
                Thread.Sleep(50);
            }
        }
        finally
        {
            logger.Stop();
            iqa.Close();
            manager.Dispose();
        }
    }
}
