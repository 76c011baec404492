/*
 * Tests a LogManager that writes to the exact path it is given rather than to a timestamped name.
 * It checks that rows reach their table, that errors are reported through the Exception event, and
 * that rollover moves databases into a gzipped archive with pruning. It also checks that appenders
 * keep moving around a full queue or Dispose. Writes happen on the manager's worker, so tests poll
 * the file or dispose the manager before reading it.
 */
using System.Data.SQLite;
using Gardezo.DLog;

namespace DLogV1.Tests;

public sealed class LogManagerV1Tests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance keeps every test's database and archive
    /// apart.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dlogv1").FullName;

    public void Dispose()
    {
        // An IOException during deletion is swallowed so cleanup never fails the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Checks the condition every 50 ms and fails with "timed out" after 10 s.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Each call uses its own connection and copies every column of every row into an object array.
    /// </summary>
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
    public void AppendedRowsAreWrittenToTheLogTable()
    {
        string file = Path.Combine(_dir, "app.db");
        // Committing each row on its own lets the polling query below see it without waiting for a
        // batch.
        var manager = new LogManager(file) { ItemsPerTransaction = 1 };
        ILog log = manager.GetLog("Power", new[] { "Tx", "Level" }, new[] { DataType.INTEGER, DataType.REAL });
        log.Append(1, -10.5);
        var stamp = new DateTime(2024, 1, 2, 3, 4, 5);
        log.TimeStampedAppend(stamp, 2, -20.25);

        List<object[]> rows = null!;
        // rows keeps the result of the query that ended the wait, and the assertions then inspect
        // it.
        WaitFor(() => (rows = Query(file, "SELECT Tx, Level, Timestamp FROM Power ORDER BY Tx")).Count == 2);
        manager.Dispose();

        // The first row carries the time of the append, so only its two data columns are compared;
        // INTEGER comes back as long.
        Assert.Equal(new object[] { 1L, -10.5 }, rows[0][..2]);
        // The explicit time is stored as its tick count.
        Assert.Equal(new object[] { 2L, -20.25, stamp.Ticks }, rows[1]);
        // A manager writes one Session row for its session.
        Assert.Single(Query(file, "SELECT * FROM Session"));
    }

    [Fact]
    public void FailuresRaiseTheExceptionEvent()
    {
        var manager = new LogManager(Path.Combine(_dir, "app.db")) { ItemsPerTransaction = 1 };
        var errors = new List<Exception>();
        manager.Exception += errors.Add;
        ILog log = manager.GetLog("Power", new[] { "Tx", "Level" }, new[] { DataType.INTEGER, DataType.REAL });

        // A different layout under an existing name is reported as an ArgumentException through
        // the event, and the call still returns.
        manager.GetLog("Power", new[] { "Tx" }, new[] { DataType.INTEGER });
        Assert.IsType<ArgumentException>(Assert.Single(errors));

        // One value for a two-column log is the second error, and it turns logging off.
        log.Append(1);
        Assert.Equal(2, errors.Count);
        Assert.False(manager.Enabled);
        manager.Dispose();
    }

    [Fact]
    public void GettingALogTwiceWithTheSameLayoutWritesThroughBoth()
    {
        string file = Path.Combine(_dir, "app.db");
        var manager = new LogManager(file) { ItemsPerTransaction = 1 };
        var errors = new List<Exception>();
        manager.Exception += errors.Add;
        ILog first = manager.GetLog("Power", new[] { "Tx", "Level" }, new[] { DataType.INTEGER, DataType.REAL });
        ILog second = manager.GetLog("Power", new[] { "Tx", "Level" }, new[] { DataType.INTEGER, DataType.REAL });
        // The repeated request with a matching layout is accepted without an error.
        Assert.Empty(errors);

        first.Append(1, -10.5);
        second.Append(2, -20.25);
        WaitFor(() => Query(file, "SELECT Tx FROM Power").Count == 2);
        manager.Dispose();
    }

    [Fact]
    public void FullDatabaseMovesIntoGzippedArchiveAndOldestArchiveIsPruned()
    {
        string archive = Directory.CreateDirectory(Path.Combine(_dir, "app-archive")).FullName;
        string oldArchive = Path.Combine(archive, "app-old.db.gz");
        // A 2 MB file already in the archive exceeds the 1 MB archive cap, so it must be pruned.
        File.WriteAllBytes(oldArchive, new byte[2 * 1024 * 1024]);

        string file = Path.Combine(_dir, "app.db");
        var manager = new LogManager(file)
        {
            ItemsPerTransaction = 1, MaxDatabaseSize_megabytes = 1, MaxArchiveSize_megabytes = 1
        };
        ILog log = manager.GetLog("Trace", "Data", DataType.TEXT);
        string chunk = new('x', 100_000);
        // About 1.2 MB of text overruns the 1 MB database cap and triggers the move into the
        // archive.
        for (int i = 0; i < 12; i++)
            log.Append(chunk);

        WaitFor(() => !File.Exists(oldArchive) && Directory.GetFiles(archive, "app-*.db.gz").Length == 1);
        manager.Dispose();
        Assert.Empty(Directory.GetFiles(archive, "*.db"));
        // The path now holds a new database smaller than the cap, while the full one sits
        // compressed in the archive.
        Assert.True(new FileInfo(file).Length < 1024 * 1024);
    }

    [Fact]
    public void RolloverWhileTheQueueIsFullKeepsAppendsFlowing()
    {
        var manager = new LogManager(Path.Combine(_dir, "app.db")) { ItemsPerTransaction = 4999, MaxDatabaseSize_megabytes = 1 };
        ILog log = manager.GetLog("Trace", "Data", DataType.TEXT);
        string chunk = new('x', 300);
        // The Session row and 4998 rows fill the 4999-slot queue and start one batch; the database
        // then passes 1 MB and rolls over while the queue is still full.
        Task appends = Task.Run(() => { for (int i = 0; i < 5000; i++) log.Append(chunk); });
        // Not finishing within ten seconds is taken as a stall between the full queue and the
        // rollover.
        Assert.True(appends.Wait(TimeSpan.FromSeconds(10)), "appends stalled");
        manager.Dispose();
    }

    [Fact]
    public void DisposeReleasesAppendersWaitingOnAFullQueue()
    {
        var manager = new LogManager(Path.Combine(_dir, "app.db")) { ItemsPerTransaction = 1 };
        ILog log = manager.GetLog("Trace", "Data", DataType.TEXT);
        // Two appenders outrun the worker's one-row transactions and wait on the full queue; the
        // worker's last batch after Dispose frees one slot, so the other appender finds it full.
        Task[] appenders = Enumerable.Range(0, 2)
            .Select(_ => Task.Run(() => { for (int i = 0; i < 1_000_000; i++) log.Append("x"); }))
            .ToArray();
        // Half a second lets both appenders block on the full queue before the manager is
        // disposed.
        Thread.Sleep(500);
        manager.Dispose();
        // Both loops have to end within 10 s after Dispose.
        Assert.True(Task.WaitAll(appenders, TimeSpan.FromSeconds(10)), "appenders stalled");
    }

    [Fact]
    public void ABatchLargerThanTheQueueStillGetsWritten()
    {
        var manager = new LogManager(Path.Combine(_dir, "app.db")) { ItemsPerTransaction = 5000 };
        ILog log = manager.GetLog("Trace", "Data", DataType.TEXT);
        // The queue holds 4999 rows, so a 5000-row batch never fills: the worker must still be woken.
        Task appends = Task.Run(() => { for (int i = 0; i < 5000; i++) log.Append("x"); });
        Assert.True(appends.Wait(TimeSpan.FromSeconds(10)), "appends stalled");
        manager.Dispose();
    }
}
