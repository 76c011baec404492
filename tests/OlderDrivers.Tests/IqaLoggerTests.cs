/*
 * Starts a fake iQA device, opens the IQA driver on it, and lets IQALogger write the polled Info
 * into an SQLite file through a LogManager. It then queries that file for the logged voltage, poll
 * interval and cache number.
 */
using System.Data.SQLite;
using Gardezo.DLog;
using Mirotix.IQACore;
using Mirotix.IQALogger;

namespace OlderDrivers.Tests;

public sealed class IqaLoggerTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("iqalogger").FullName;

    public void Dispose()
    {
        try { Directory.Delete(m_dir, true); } catch (System.IO.IOException) { }
    }

    private static List<object[]> Query(string file, string sql)
    {
        using var connection = new SQLiteConnection("Data Source=" + file);
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public void InfoPolledFromTheIqaIsLoggedAsRows()
    {
        using var device = new FakeIqa();
        var iqa = new IQA(null, null, null, null, null);
        string file = Path.Combine(m_dir, "iqa.db");
        // One item per transaction commits each row as it arrives, so the query can see it without
        // waiting for a batch.
        var manager = new LogManager(file) { ItemsPerTransaction = 1 };
        var logger = new IQALogger(iqa, manager);
        logger.Start();

        iqa.Open(device.ConnectionString);
        List<object[]> rows = new();
        var until = DateTime.UtcNow.AddSeconds(10);
        while (rows.Count == 0 && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
            // Polled every 100 ms for up to 10 s. An SQLiteException, for instance before the
            // table exists, is swallowed and the query is retried.
            try { rows = Query(file, "SELECT Volt5VA_V, PollInterval_ms, CacheNumber FROM IQA"); }
            catch (SQLiteException) { }
        }
        logger.Stop();
        iqa.Close();
        manager.Dispose();

        Assert.NotEmpty(rows);
        // The device's 5000 mV shows up as 5.0 V, and SQLite integers come back as long.
        Assert.Equal(5.0, rows[0][0]);
        Assert.Equal(50L, rows[0][1]);
        Assert.True((long)rows[0][2] >= 1);
    }
}
