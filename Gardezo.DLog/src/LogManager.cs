/*
 * Queues rows from named logs in a fixed ring buffer and a background thread writes them in
 * batches to a SQLite file. When that file grows past a size limit, writing moves to a new dated
 * file, and a second thread archives the old ones. GetLog opens the connection and starts both
 * threads on first use, matches the log's table to its fields, and prepares a positional insert
 * command. Appends from Log objects enter the ring under m_itemLock; ProcessItems drains them
 * inside transactions under m_databaseLock, taking m_itemLock inside it. CompressArchive moves
 * finished files to the archive directory, gzips them and deletes the oldest once the archive
 * exceeds its limit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Threading;

using Gardezo.Platform;

namespace Gardezo.DLog;

/// <summary>
/// Provides options to send data to a SQLite log database.
/// </summary>
public class LogManager
{
    /// <summary>
    /// Represents the delegate for an exception event handler.
    /// </summary>
    /// <param name="exception">The exception that occurred.</param>
    public delegate void ExceptionEventHandler(Exception exception);

    /// <summary>
    /// One unit of database work, run up to three times by PerformRetriableOperation.
    /// </summary>
    private delegate void RetriableOperation();

    /// <summary>
    /// The FileName setter sets these names together, except m_logFileName, which CreateConnection
    /// sets to the current dated database file; the archive pass skips that file.
    /// </summary>
    private string m_fileName;
    private string m_logName;
    private string m_logFileName;
    private string m_logDirectory;
    private string m_archiveDirectory;

    private SQLiteConnection m_connection;

    /// <summary>
    /// Lock order is m_databaseLock then m_itemLock. ProcessItems takes the item lock inside the
    /// database lock, so TimeStampedAppend returns instead of waiting when its thread already holds
    /// the database lock.
    /// </summary>
    private readonly object m_databaseLock = new();
    private readonly object m_itemLock = new();
    /// <summary>
    /// Registered logs by name; ReconfigExistingLogs moves each of them onto every new connection.
    /// The Session log is never added here.
    /// </summary>
    private readonly Dictionary<string, Log> m_logs = new();
    /// <summary>
    /// Ring buffer of queued rows, read at m_readPos and written at m_writePos. One slot always
    /// stays empty, so equal positions mean empty and at most 4999 items can queue.
    /// </summary>
    private readonly Item[] m_items = new Item[5000];
    private int m_readPos;
    private int m_writePos;
    /// <summary>
    /// True once the writer has been woken for work; while it stays true the writer loops without
    /// waiting, until less than a batch remains.
    /// </summary>
    private bool m_processing;
    private Thread m_processItemsThread;

    /// <summary>
    /// Starts signaled, so the archive thread makes one pass as soon as it starts; later passes
    /// follow each move to a new file.
    /// </summary>
    private readonly AutoResetEvent m_compressArchiveResetEvent = new(true);
    private readonly GZip m_gzip = new();
    private Thread m_compressArchiveThread;
    private bool m_disposed;

    /// <summary>
    /// Creates a new <see cref="LogManager"/>.
    /// </summary>
    /// <param name="fileName">The name of the log.</param>
    public LogManager(string fileName)
    {
        // Only derives the directory, base name and archive directory; no file is opened until the
        // first GetLog.
        FileName = fileName;
        Enabled = true;
        MaxDatabaseSize_megabytes = 50;
        MaxArchiveSize_megabytes = 500;
        // Rows must reach ItemsPerTransaction before the writer is woken, so this value is both
        // the batch size and the wake-up threshold.
        ItemsPerTransaction = 500;
    }

    /// <summary>
    /// Occurs when an exception occurs.
    /// </summary>
    public event ExceptionEventHandler Exception;

    /// <summary>
    /// Occurs when compression progress has been changed.
    /// </summary>
    public event GZip.CompressProgressEventHandler CompressProgress
    {
        add => m_gzip.CompressProgress += value;
        remove => m_gzip.CompressProgress -= value;
    }

    /// <summary>
    /// Gets/sets the file name of the <see cref="LogManager"/>.
    /// </summary>
    public string FileName
    {
        get => m_fileName;
        set
        {
            lock (m_databaseLock)
            {
                m_fileName = value;
                m_logDirectory = Path.GetDirectoryName(m_fileName);
                m_logName = Path.GetFileNameWithoutExtension(m_fileName);
                // For example, logs/app.db gives directory logs, base name app and archive
                // directory logs/app-archive.
                m_archiveDirectory = Path.Combine(m_logDirectory, m_logName + "-archive");
            }
        }
    }

    /// <summary>
    /// Gets/sets whether the <see cref="LogManager"/> is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Compared after each batch with the file length divided by 1024²; at the default, a
    /// 52,428,801-byte file (just over 50) moves writing to a new file.
    /// </summary>
    public long MaxDatabaseSize_megabytes { get; set; }

    /// <summary>
    /// Compared with the summed size of every file in the archive directory after each compression
    /// pass.
    /// </summary>
    public long MaxArchiveSize_megabytes { get; set; }

    public int ItemsPerTransaction { get; set; }

    /// <summary>
    /// Returns the specified log in the database.
    /// </summary>
    /// <param name="name">The name of the log.</param>
    /// <param name="field">The single field associated with this log in the database.</param>
    /// <param name="type">The <see cref="DataType"/> of the field.</param>
    /// <returns>The corresponding log.</returns>
    public ILog GetLog(string name, string field, DataType type)
    {
        // Wraps the single field and type in one-element arrays for the overload below.
        return GetLog(name, new[] {field}, new[] {type});
    }

    /// <summary>
    /// Returns the specified log in the database.
    /// </summary>
    /// <param name="name">The name of the log.</param>
    /// <param name="fields">The fields associated with this log in the database.</param>
    /// <param name="types">The <see cref="DataType"/>s of the fields.</param>
    /// <returns>The corresponding log.</returns>
    public ILog GetLog(string name, string[] fields, DataType[] types)
    {
        // The log is returned even when setup fails. Its InsertCommand is then null, so its
        // appends still queue but the writer skips them.
        Log log = new Log(this, name, fields, types);

        try
        {
            lock (m_databaseLock)
            {
                // CreateConnection re-enters GetLog for the Session table. This works because
                // monitor locks are reentrant and m_connection is already set by then, so on the
                // first call the nested call is the one that starts both threads.
                if (m_connection is null)
                    CreateConnection();

                if (m_processItemsThread is null)
                {
                    m_processItemsThread = new Thread(ProcessItems)
                    {
                        IsBackground = true,
                        Name = "LogProcessItemsThread"
                    };

                    m_processItemsThread.Start();
                }

                if (m_compressArchiveThread is null)
                {
                    m_compressArchiveThread = new Thread(CompressArchive)
                    {
                        Priority = ThreadPriority.Lowest,
                        IsBackground = true,
                        Name = "LogCompressArchiveThread"
                    };

                    m_compressArchiveThread.Start();
                }

                CreateTable(log);

                // CreateTable refused a different layout, so a log already registered under this
                // name has the same one: hand that log back rather than register a second.
                if (m_logs.TryGetValue(name, out Log registered))
                    return registered;

                CreateInsertCommand(log);

                // Keeping Session out of m_logs means each new connection writes its session row
                // through a fresh Log, and ReconfigExistingLogs never touches it.
                if (!"Session".Equals(name))
                    m_logs.Add(name, log);
            }
        }
        catch (SQLiteException exception)
        {
            // Clearing the command makes the writer skip this log's queued items.
            log.InsertCommand = null;
            OnException(exception);
        }
        catch (Exception exception)
        {
            log.InsertCommand = null;
            OnException(exception);
        }

        return log;
    }

    /// <summary>
    /// Free, release, or resets unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        // Setting the flag and pulsing under the item lock wakes both the writer and any appender
        // blocked on a full buffer; a repeated call returns early.
        lock (m_itemLock)
        {
            if (m_disposed)
                return;

            m_disposed = true;
            Monitor.PulseAll(m_itemLock);
        }

        // Waits for the writer's last batch before the connection is closed underneath it.
        m_processItemsThread?.Join();
        m_connection?.Dispose();
        m_connection = null;
    }

    /// <summary>
    /// Each pass of the writer loop takes up to ItemsPerTransaction queued items from the read
    /// position and inserts them in one transaction, then checks whether the file has outgrown
    /// MaxDatabaseSize_megabytes.
    /// </summary>
    private void ProcessItems()
    {
        while (!m_disposed)
        {
            int count;

            lock (m_itemLock)
            {
                if (m_disposed)
                    break;

                // Sleeps until an append fills a batch or the buffer, or a previous pass asks for
                // more; items below ItemsPerTransaction wait for later appends.
                if (!m_processing)
                    Monitor.Wait(m_itemLock);

                // The batch size is fixed here; items appended during the write wait for a later
                // pass.
                count = Math.Min(Count, ItemsPerTransaction);
            }

            try
            {
                lock (m_databaseLock)
                {
                    PerformRetriableOperation(() =>
                    {
                        using SQLiteTransaction transaction = m_connection.BeginTransaction();
                        lock (m_itemLock)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                // Indices wrap around: with m_readPos 4998 and i 3 the slot is 1.
                                Item item = m_items[(m_readPos + i) % m_items.Length];
                                SQLiteCommand insertCommand = item.Log.InsertCommand;

                                // Items of a log without a command are still consumed, because the
                                // read position advances by count in the finally block.
                                if (insertCommand is null)
                                    continue;

                                ((DbParameter) insertCommand.Parameters[0]).Value = item.Ticks;

                                // Parameter 0 holds the Timestamp in ticks, and value j goes to
                                // parameter j + 1, matching the column order CreateTable builds.
                                for (int j = 0, m = item.Values.Length; j < m; j++)
                                    ((DbParameter) insertCommand.Parameters[j + 1]).Value = item.Values[j];

                                insertCommand.ExecuteNonQuery();
                            }
                        }

                        // A retry opens a new transaction and rewrites the same items, because
                        // count and m_readPos change only in finally.
                        transaction.Commit();
                    });

                    var logFileInfo = new FileInfo(m_logFileName);

                    if (logFileInfo.Exists && logFileInfo.Length / Math.Pow(1024, 2) > MaxDatabaseSize_megabytes)
                    {
                        // Writing moves to a new dated file and every registered log is moved to
                        // it; the archive thread is then signaled to move and compress the old
                        // file.
                        m_connection?.Dispose();
                        m_connection = null;
                        ReconfigExistingLogs();

                        m_compressArchiveResetEvent.Set();
                    }
                }
            }
            catch (SQLiteException exception)
            {
                OnException(exception);
            }
            catch (Exception exception)
            {
                OnException(exception);
                // Any error other than a SQLite one disables logging; after that, appends return
                // early except for the Session log.
                Enabled = false;
            }
            finally
            {
                lock (m_itemLock)
                {
                    // The read position moves past the batch whether or not it was written, which
                    // frees those slots.
                    m_readPos = (m_readPos + count) % m_items.Length;

                    // If less than a batch remains, or logging is disabled, the next pass waits
                    // for a pulse; otherwise the writer loops straight into the next batch.
                    if (Count < ItemsPerTransaction || !Enabled)
                        m_processing = false;

                    // Wakes appenders that are waiting for free slots.
                    Monitor.PulseAll(m_itemLock);
                }
            }
        }
    }

    private int Count
    {
        get
        {
            // When the write position has wrapped: read 4990 and write 10 give 5000 − 4980 = 20
            // queued items.
            if (m_readPos <= m_writePos)
                return m_writePos - m_readPos;

            return m_items.Length - (m_readPos - m_writePos);
        }
    }

    /// <summary>
    /// Opens a fresh connection to a new dated file, recreates each registered log's table and
    /// moves its insert command there. Returns false after reporting any failure.
    /// </summary>
    public bool ReconfigExistingLogs()
    {
        lock (m_databaseLock)
        {
            try
            {
                m_connection?.Dispose();

                CreateConnection();

                foreach (Log log in m_logs.Values)
                {
                    SQLiteCommand command = log.InsertCommand;

                    // While CreateTable runs the command is detached, so if CreateTable throws,
                    // the log keeps a null command and the writer skips it.
                    log.InsertCommand = null;
                    CreateTable(log);

                    command.Connection = m_connection;
                    log.InsertCommand = command;
                }
            }
            catch (SQLiteException exception)
            {
                OnException(exception);
                return false;
            }
            catch (Exception exception)
            {
                OnException(exception);
                return false;
            }

            return true;
        }
    }

    private void OnException(Exception exception)
    {
        if (exception is SQLiteException sqlException)
        {
            // A corrupt database is abandoned: writing moves to a new file and the archive thread
            // is signaled. Errors from that step are ignored so the event below is still raised.
            if (sqlException.ResultCode == SQLiteErrorCode.Corrupt)
            {
                lock (m_databaseLock)
                {
                    try
                    {
                        m_connection?.Dispose();
                        m_connection = null;
                        ReconfigExistingLogs();

                        m_compressArchiveResetEvent.Set();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        Exception?.Invoke(exception);
    }

    private void CreateConnection()
    {
        // The name includes DateTimeFilename.Now, so each connection writes a separate file in the
        // log directory.
        m_logFileName = Path.Combine(m_logDirectory, m_logName + "-" + DateTimeFilename.Now + ".db");
        Directory.CreateDirectory(m_logDirectory);

        try
        {
            // If the last of the three attempts fails, m_connection is cleared and the exception
            // is passed on.
            PerformRetriableOperation(() =>
            {
                m_connection = new SQLiteConnection("Data Source=" + m_logFileName);
                m_connection.Open();
            });
        }
        catch (SQLiteException)
        {
            m_connection = null;
            throw;
        }

        // Every new database starts with one session row, unless the queue is full; Modified is
        // written as 0 and the remaining fields default to TEXT.
        ILog sessionLog = GetLog("Session", s_sessionFields, new[] {DataType.INTEGER, DataType.TEXT});
        var sessionInfo = new SessionInfo();

        sessionLog.Append(
            0,
            sessionInfo.MachineName,
            sessionInfo.IPAddress,
            sessionInfo.CurrentUser,
            sessionInfo.ApplicationDomain,
            sessionInfo.AssemblyFullName,
            sessionInfo.AssemblyVersion,
            sessionInfo.AssemblyBuildDate
        );
    }

    /// <summary>
    /// Returns the host's first IPv4 address as text, or an empty string when it has none.
    /// </summary>
    public static string GetLocalIPAddress()
    {
        IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

        foreach (IPAddress address in addressList)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return address.ToString();
        }

        return "";
    }

    private void CreateTable(Log log)
    {
        // Reads the existing columns of the table with the log's name; no rows means the table
        // doesn't exist yet.
        DataTable schema = m_connection.GetSchema("Columns", new[] {null, null, log.Name, null, null});
        bool drop = false;

        if (schema.Rows.Count > 0)
        {
            // A match needs one column more than the fields, for Timestamp, and each column name
            // and upper-cased declared type must equal the expected name and DataType name.
            if (schema.Rows.Count == log.Fields.Length + 1)
            {
                for (int i = 0; i < schema.Rows.Count; i++)
                {
                    DataRow fieldRow = schema.Rows[i];

                    string existingField = fieldRow["COLUMN_NAME"].ToString();
                    string existingType = fieldRow["DATA_TYPE"].ToString().ToUpper();

                    string newField;
                    DataType newType;

                    if (i == 0)
                    {
                        newField = "Timestamp";
                        newType = DataType.INTEGER;
                    }
                    else
                    {
                        newField = log.Fields[i - 1];

                        // Types may be shorter than Fields, in which case the last type repeats:
                        // the Session log's two types give Modified INTEGER and seven TEXT
                        // columns.
                        if (i - 1 < log.Types.Length)
                            newType = log.Types[i - 1];
                        else
                            newType = log.Types[log.Types.Length - 1];
                    }

                    if (!newField.Equals(existingField) || !newType.ToString().Equals(existingType))
                    {
                        drop = true;
                        break;
                    }
                }
            }
            else
            {
                drop = true;
            }
        }

        if (drop)
        {
            // A layout mismatch for a log already registered throws instead of dropping, so a
            // registered table keeps its layout.
            if (m_logs.ContainsKey(log.Name))
                throw new ArgumentException("A log with the name \"" + log.Name + "\" is already in use with different parameters.");

            PerformRetriableOperation(() =>
            {
                // Embedded double quotes are doubled so the name stays a single identifier.
                string commandText = "DROP TABLE \"" + log.Name.Replace("\"", "\"\"") + "\"";

                using SQLiteTransaction sqliteTransaction = m_connection.BeginTransaction();

                using (var command = new SQLiteCommand(commandText, m_connection))
                    command.ExecuteNonQuery();

                sqliteTransaction.Commit();
            });
        }

        var stringBuilder = new StringBuilder {Length = 0};

        // A log Temp with field Value of type REAL yields CREATE TABLE IF NOT EXISTS
        // 'Temp'(Timestamp INTEGER,'Value' REAL); which leaves an existing matching table
        // unchanged.
        stringBuilder.Append("CREATE TABLE IF NOT EXISTS '");
        stringBuilder.Append(log.Name.Replace("'", "''"));
        stringBuilder.Append("'(Timestamp INTEGER,'");
        stringBuilder.Append(log.Fields[0].Replace("'", "''"));
        stringBuilder.Append("' ");
        stringBuilder.Append(log.Types[0]);

        for (int i = 1; i < log.Fields.Length; i++)
        {
            stringBuilder.Append(",'");
            stringBuilder.Append(log.Fields[i].Replace("'", "''"));
            stringBuilder.Append("' ");

            if (i < log.Types.Length)
                stringBuilder.Append(log.Types[i]);
            else
                stringBuilder.Append(log.Types[log.Types.Length - 1]);
        }

        stringBuilder.Append(");");

        PerformRetriableOperation(() =>
        {
            using SQLiteTransaction transaction = m_connection.BeginTransaction();
            using (var command = new SQLiteCommand(stringBuilder.ToString(), m_connection))
                command.ExecuteNonQuery();

            transaction.Commit();
        });
    }

    /// <summary>
    /// Builds INSERT INTO 'name' VALUES (?,?,...) with one placeholder per field plus one for
    /// Timestamp, so two fields give (?,?,?); ProcessItems fills the unnamed parameters by
    /// position.
    /// </summary>
    private void CreateInsertCommand(Log log)
    {
        var stringBuilder = new StringBuilder {Length = 0};

        stringBuilder.Append("INSERT INTO '");
        stringBuilder.Append(log.Name.Replace("'", "''"));
        stringBuilder.Append("' VALUES (?");

        for (int i = 0; i < log.Fields.Length; i++)
            stringBuilder.Append(",?");

        stringBuilder.Append(")");

        // The command is bound to the current connection; ReconfigExistingLogs moves it to each
        // new one.
        log.InsertCommand = new SQLiteCommand(stringBuilder.ToString(), m_connection);

        for (int i = 0, m = log.Fields.Length + 1; i < m; i++)
            log.InsertCommand.Parameters.Add(new SQLiteParameter());
    }

    private void TimeStampedAppend(Log log, DateTime timeStamp, params object[] values)
    {
        try
        {
            // The Session log is still queued while logging is disabled.
            if (m_disposed || (!Enabled && !"Session".Equals(log.Name)))
                return;

            // A wrong value count is caught below, reported through OnException, and disables
            // logging.
            if (log.Fields.Length != values.Length)
                throw new ArgumentException($"{values.Length} parameters supplied. {log.Fields.Length} required.");

            lock (m_itemLock)
            {
                // Waits while the buffer is full; gives up quietly if logging is disabled or the
                // manager disposed meanwhile (the writer stops after one last batch), and at once
                // if this thread holds the database lock (the session row of a new connection):
                // only the writer thread frees slots, and it needs that lock.
                while (Count == m_items.Length - 1)
                {
                    if (Monitor.IsEntered(m_databaseLock))
                        return;

                    Monitor.Wait(m_itemLock);

                    if (!Enabled || m_disposed)
                        return;
                }

                // The values array is stored as passed, and the time is stored as DateTime ticks.
                m_items[m_writePos] = new Item(log, values, timeStamp.Ticks);
                m_writePos = (m_writePos + 1) % m_items.Length;

                // Only a full batch or a full buffer wakes the writer, so fewer than
                // ItemsPerTransaction items can stay queued.
                if ((Count >= ItemsPerTransaction || Count == m_items.Length - 1) && !m_processing)
                {
                    m_processing = true;
                    Monitor.Pulse(m_itemLock);
                }
            }
        }
        catch (Exception exception)
        {
            OnException(exception);
            Enabled = false;
        }
    }

    /// <summary>
    /// Runs the operation up to three times, sleeping 100 ms after each of the first two SQLite
    /// failures, then rethrows the last one. Other exceptions propagate at once.
    /// </summary>
    private void PerformRetriableOperation(RetriableOperation retriableOperation)
    {
        SQLiteException exception = null;

        for (int i = 0; i < 3; i++)
        {
            try
            {
                retriableOperation();
                return;
            }
            catch (SQLiteException ex)
            {
                exception = ex;
            }

            if (i >= 2) 
                continue;

            try
            {
                Thread.Sleep(100);
            }
            catch (ThreadInterruptedException)
            {
                // ignored
            }
        }

        throw exception;
    }

    /// <summary>
    /// On each signal, moves every matching .db file except the current one into the archive
    /// directory, then compresses the archived .db files and trims the archive to its size limit.
    /// </summary>
    private void CompressArchive()
    {
        Directory.CreateDirectory(m_archiveDirectory);

        while (true)
        {
            m_compressArchiveResetEvent.WaitOne();

            try // beginning of try block for Move archives
            {
                string[] logFiles = Directory.GetFiles(m_logDirectory, m_logName + "*.db");

                if (logFiles.Length != 0)
                {
                    foreach (string logFile in logFiles)
                    {
                        // The comparison holds for the current file because both paths are built
                        // from m_logDirectory.
                        if (!logFile.Equals(m_logFileName))
                        {
                            string archiveFile = Path.Combine(m_archiveDirectory, Path.GetFileName(logFile));

                            try
                            {
                                // A failed move is ignored; that file is tried again at the next
                                // signal.
                                File.Move(logFile, archiveFile);
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                OnException(exception);
            }

            try // beginning of try block for compressing archives
            {
                string[] archiveFiles = Directory.GetFiles(m_archiveDirectory, "*.db");

                if (archiveFiles.Length != 0)
                {
                    foreach (string archiveFile in archiveFiles)
                    {
                        // Each archived file is replaced by its .gz copy; progress is reported
                        // through CompressProgress.
                        m_gzip.Compress(archiveFile, archiveFile + ".gz");
                        File.Delete(archiveFile);
                    }

                    {
                        double archiveSize = 0.0D;
                        FileInfo[] fileInfos = new DirectoryInfo(m_archiveDirectory).GetFiles();

                        foreach (FileInfo fileInfo in fileInfos)
                            archiveSize += fileInfo.Length / Math.Pow(1024, 2);

                        if (archiveSize > MaxArchiveSize_megabytes)
                        {
                            // Files are deleted oldest first, by creation time, until the running
                            // total falls to MaxArchiveSize_megabytes or below.
                            Array.Sort(fileInfos, new FileInfoComparer(CompareBy.CreationTime));
                            for (int i = 0; i < fileInfos.Length && (archiveSize > MaxArchiveSize_megabytes); i++)
                            {
                                archiveSize -= fileInfos[i].Length / Math.Pow(1024, 2);
                                fileInfos[i].Delete();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                OnException(exception);
            }
            // end of try block for compressing and deleting archives
        }
    }

    /// <summary>
    /// Column names of the Session table: Modified is INTEGER and the other seven are TEXT.
    /// </summary>
    private static readonly string[] s_sessionFields =
    {
        "Modified", "Machine Name", "IP Address", "Current User", "Application Domain", "Assembly Name",
        "Assembly Version", "Assembly Build Date"
    };

    /// <summary>
    /// One queued row: the log it belongs to, its values and its time in ticks.
    /// </summary>
    private class Item
    {
        public Item(Log log, object[] values, long ticks)
        {
            Log = log;
            Values = values;
            Ticks = ticks;
        }

        public Log Log { get; private set; }

        public object[] Values { get; private set; }

        public long Ticks { get; private set; }
    }

    /// <summary>
    /// Handed out by GetLog. It forwards appends to the manager, which owns the queue, and carries
    /// the insert command the writer uses.
    /// </summary>
    private class Log : ILog
    {
        private readonly LogManager m_logManager;

        public Log(LogManager logManager, string name, string[] fields, DataType[] types)
        {
            m_logManager = logManager;
            Name = name;
            Fields = fields;
            Types = types;
        }

        public string Name { get; private set; }

        public string[] Fields { get; private set; }

        public DataType[] Types { get; private set; }

        public SQLiteCommand InsertCommand { get; set; }

        public void Append(params object[] values)
        {
            // Stamps the row with the current local time.
            TimeStampedAppend(DateTime.Now, values);
        }

        public void TimeStampedAppend(DateTime timeStamp, params object[] values)
        {
            m_logManager.TimeStampedAppend(this, timeStamp, values);
        }
    }
}
