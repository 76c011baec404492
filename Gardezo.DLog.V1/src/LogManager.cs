/*
 * Records rows for named logs into a SQLite file through a background writer thread. GetLog opens
 * the connection, starts the writer and archive threads, creates each log's table and prepares its
 * insert command. Appends go into a fixed ring buffer guarded by its own monitor. The writer
 * drains that buffer in batches under a separate database lock, one transaction per batch. Once
 * the file passes its size limit, the writer moves it into an archive folder, reopens a fresh file
 * at the same path and rebinds the registered logs, while the archive thread gzips moved files and
 * trims the folder to its own limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using Gardezo.Platform;
using System.Data.SQLite;

namespace Gardezo.DLog
{
    /// <summary>
    /// Where both locks are held at once, the database lock is taken first and the buffer monitor
    /// second.
    /// </summary>
    public class LogManager
    {
        #region Public Delegates

        public delegate void ExceptionEventHandler(Exception exception);

        #endregion
        
        #region Public Events

        /// <summary>
        /// Raised on whichever thread met the error: the caller's thread in GetLog or an append,
        /// the writer thread, or the archive thread. With no handler the error is dropped.
        /// </summary>
        public event ExceptionEventHandler Exception;

        /// <summary>
        /// Subscriptions go straight to the GZip instance that the archive thread compresses with.
        /// </summary>
        public event GZip.CompressProgressEventHandler CompressProgress
        {
            add { m_gzip.CompressProgress += value; }
            remove { m_gzip.CompressProgress -= value; }
        }     

        #endregion

        #region Private Delegates

        /// <summary>
        /// Body run by PerformRetriableOperation; it may run up to three times, so it must tolerate
        /// being repeated.
        /// </summary>
        private delegate void RetriableOperation();

        #endregion

        #region Private Fields

        /// <summary>
        /// Opened lazily by the first GetLog and replaced on every rotation; read and replaced
        /// under the database lock, apart from the final close in Dispose.
        /// </summary>
        private SQLiteConnection m_connection;

        /// <summary>
        /// The directory, log name and archive folder below are derived from this path by the
        /// FileName setter.
        /// </summary>
        private string m_fileName;
        private string m_logName;
        private string m_logDirectory;
        private string m_archiveDirectory;

        /// <summary>
        /// Logs registered by name, excluding Session; used to reject a second layout for a name
        /// and to rebind insert commands after rotation.
        /// </summary>
        private Dictionary<string, Log> m_logs = new Dictionary<string, Log>();

        /// <summary>
        /// Ring buffer of queued rows; one slot always stays empty so that full (4999 items)
        /// differs from empty. The array is also the monitor that appenders and the writer wait on
        /// and pulse.
        /// </summary>
        private Item[] m_items = new Item[5000];

        /// <summary>
        /// Next slot for the writer to read; it moves only in ProcessItems once a batch is done.
        /// </summary>
        private int m_readPos;
        /// <summary>
        /// Next free slot; it moves only in TimeStampedAppend.
        /// </summary>
        private int m_writePos;

        /// <summary>
        /// Set by the append that wakes the writer and cleared by the writer once less than a batch
        /// remains; while it is set, the writer loops without waiting.
        /// </summary>
        private bool m_processing;
        private Thread m_processItemsThread;
        private Thread m_compressArchiveThread;

        /// <summary>
        /// Starts signaled, so the archive thread compresses any leftover .db archives once at
        /// startup; the writer sets it again after each rotation.
        /// </summary>
        private AutoResetEvent m_compressArchiveResetEvent = new AutoResetEvent(true);
        private GZip m_gzip = new GZip();

        private bool m_disposed;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates no connection or thread; the first GetLog does that.
        /// </summary>
        public LogManager(string fileName)
        {
            FileName = fileName;
            Enabled = true;
            MaxDatabaseSize_megabytes = 50;
            MaxArchiveSize_megabytes = 500;
            ItemsPerTransaction = 500;
        }

        #endregion

        #region Public Memebers

        /// <summary>
        /// Sets the flag and wakes the writer and any blocked appenders, then joins the writer so
        /// its last batch finishes before the connection closes. A second call returns at once. The
        /// archive thread is left running as a background thread.
        /// </summary>
        public void Dispose()
        {
            lock (m_items)
            {
                if (m_disposed)
                    return;

                m_disposed = true;
                Monitor.PulseAll(m_items);
            }

            if (m_processItemsThread != null)
                m_processItemsThread.Join();

            if (m_connection != null)
                m_connection.Close();
        }

        /// <summary>
        /// Example: C:\logs\app.db gives directory C:\logs, log name app and archive folder
        /// C:\logs\app-archive. Changing the path does not reopen an open connection; the new path
        /// is used the next time a connection is created.
        /// </summary>
        public string FileName
        {
            get { return m_fileName; }
            set
            {
                lock (m_databaseLock)
                {
                    m_fileName = value;
                    m_logDirectory = Path.GetDirectoryName(m_fileName);
                    m_logName = Path.GetFileNameWithoutExtension(m_fileName);
                    m_archiveDirectory = Path.Combine(m_logDirectory, m_logName + "-archive");
                }
            }
        }

        /// <summary>
        /// Cleared by the manager after a non-SQLite failure in the writer, or after any failure
        /// while appending. While it is false, only Session rows are queued and blocked appenders
        /// give up.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// After each batch, the writer compares the database file against this size and moves the
        /// file into the archive folder once it is larger.
        /// </summary>
        public long MaxDatabaseSize_megabytes { get; set; }

        /// <summary>
        /// Limit on the total size of the archive folder, enforced by the archive thread after each
        /// compression pass.
        /// </summary>
        public long MaxArchiveSize_megabytes { get; set; }

        /// <summary>
        /// Batch size: the writer is woken once this many rows are queued and writes at most this
        /// many per transaction.
        /// </summary>
        public int ItemsPerTransaction { get; set; }

        public ILog GetLog(string name, string field, DataType type)
        {
            return GetLog(name, new string[] { field }, new DataType[] { type });
        }

        /// <summary>
        /// On failure, the returned log has a null insert command, so its later appends are queued
        /// but skipped by the writer, and the error goes to the Exception event.
        /// </summary>
        public ILog GetLog(string name, string[] fields, DataType[] types)
        {
            Log log = new Log(this, name, fields, types);

            try
            {
                lock (m_databaseLock)
                {
                    // CreateConnection calls back into GetLog for the Session log. The lock is
                    // re-entrant and m_connection is already set by then, so the nested call skips
                    // this step and goes on to start the threads.
                    if (m_connection == null)
                        CreateConnection();

                    if (m_processItemsThread == null)
                    {
                        m_processItemsThread = new Thread(ProcessItems);
                        m_processItemsThread.IsBackground = true;
                        m_processItemsThread.Name = "LogProcessItemsThread";
                        m_processItemsThread.Start();
                    }

                    if (m_compressArchiveThread == null)
                    {
                        m_compressArchiveThread = new Thread(CompressArchive);
                        m_compressArchiveThread.Priority = ThreadPriority.Lowest;
                        m_compressArchiveThread.IsBackground = true;
                        m_compressArchiveThread.Name = "LogCompressArchiveThread";
                        m_compressArchiveThread.Start();
                    }

                    // Creates the table or reuses it; it throws if the name is registered with a
                    // different layout, and the catch below reports that.
                    CreateTable(log);

                    // CreateTable refused a different layout, so a log already registered under
                    // this name has the same one: hand that log back rather than register a second.
                    if (m_logs.TryGetValue(name, out Log registered))
                        return registered;

                    CreateInsertCommand(log);

                    // Session is never registered, so each request builds a fresh log and command;
                    // CreateConnection relies on this to write a Session row into every new
                    // connection's file.
                    if (!"Session".Equals(name))
                        m_logs.Add(name, log);
                }
            }
            catch (SQLiteException ex)
            {
                log.InsertCommand = null;
                OnException(ex);
            }
            catch (Exception ex)
            {
                log.InsertCommand = null;
                OnException(ex);
            }

            return log;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The worker sleeps until a full batch is queued, the buffer is full or Dispose pulses,
        /// then writes at most ItemsPerTransaction items in one transaction.
        /// </summary>
        private void ProcessItems()
        {
            while (!m_disposed)
            {
                int count;

                lock (m_items)
                {
                    if (m_disposed)
                        return;

                    // With m_processing already set, a full batch is waiting, so no wait is
                    // needed.
                    if (!m_processing)
                    {
                        int start = Environment.TickCount;
                        Monitor.Wait(m_items);
                        // Idle time, batch timing and wait time go to standard output for
                        // diagnostics.
                        Console.WriteLine("DLog Idle {0} ms {1} items", Environment.TickCount - start, Count);
                    }

                    // Example with 1,200 queued and a batch size of 500: batches of 500 and 500
                    // run back to back, then the 200 left wait for more appends or Dispose.
                    count = Math.Min(Count, ItemsPerTransaction);
                }

                // The slots being written are not reused meanwhile, because m_readPos moves only
                // in the finally block and appenders cannot wrap onto them.
                try
                {
                    lock (m_databaseLock)
                    {
                        int start = Environment.TickCount;

                        // A failed attempt disposes the transaction without committing, so a retry
                        // writes the whole batch again rather than a part of it.
                        PerformRetriableOperation(delegate
                        {
                            using (SQLiteTransaction transaction = m_connection.BeginTransaction())
                            {
                                for (int index = 0; index < count; index++)
                                {
                                    Item item = m_items[(m_readPos + index) % m_items.Length];
                                    SQLiteCommand command = item.Log.InsertCommand;

                                    // A log whose setup or rebinding failed has no command, and
                                    // its rows are dropped here.
                                    if (command != null)
                                    {
                                        // Parameter 0 is the timestamp column; the values fill
                                        // parameters 1 to n in field order.
                                        command.Parameters[0].Value = item.Ticks;

                                        for (int fieldIndex = 0, fieldCount = item.Values.Length; fieldIndex < fieldCount; fieldIndex++)
                                            command.Parameters[fieldIndex + 1].Value = item.Values[fieldIndex];

                                        command.ExecuteNonQuery();
                                    }
                                }

                                transaction.Commit();
                            }
                        });

                        // Size is measured in mebibytes. Example: 52,428,801 bytes is just over
                        // 50.0, so the default limit triggers a rotation.
                        FileInfo databaseFile = new FileInfo(m_fileName);

                        if (databaseFile.Exists && databaseFile.Length / 1048576.0D > MaxDatabaseSize_megabytes)
                        {
                            // The connection is closed so the file is not held open while it is
                            // moved. ReconfigExistingLogs then creates a new file at the same
                            // path, recreates the registered tables and rebinds their commands.
                            m_connection.Close();
                            m_connection = null;

                            Directory.CreateDirectory(m_archiveDirectory);
                            string archiveFileName = Path.Combine(m_archiveDirectory, m_logName + "-" + DateTimeFilename.Now + ".db");
                            File.Move(m_fileName, archiveFileName);

                            ReconfigExistingLogs();
                            // Wakes the archive thread to compress the file just moved.
                            m_compressArchiveResetEvent.Set();
                        }

                        Console.WriteLine("DLog Process {0} items {1} ms", count, Environment.TickCount - start);
                    }
                }
                catch (SQLiteException ex)
                {
                    // Continue trying.
                    OnException(ex);
                }
                catch (Exception ex)
                {
                    // Any other error stops further appends, apart from Session rows.
                    OnException(ex);
                    Enabled = false;
                }
                finally
                {
                    lock (m_items)
                    {
                        // This runs even when the batch failed, so the failed rows are discarded
                        // and the buffer keeps draining.
                        m_readPos = (m_readPos + count) % m_items.Length;

                        // Processing stays on while at least a full batch remains, so the worker
                        // loops without waiting. Once the queue drops below a batch, the next
                        // append that fills a batch or the buffer wakes it again.
                        if (Count < ItemsPerTransaction || !Enabled)
                            m_processing = false;

                        // Wakes appenders blocked on a full buffer now that slots are free.
                        Monitor.PulseAll(m_items);
                    }
                }
            }
        }

        /// <summary>
        /// Read only under the buffer monitor. Equal positions mean empty. Example: m_readPos 4990
        /// and m_writePos 10 wrap round to 5000 - (4990 - 10) = 20 items, in slots 4990 to 4999 and
        /// 0 to 9.
        /// </summary>
        private int Count
        {
            get
            {
                if (m_readPos <= m_writePos)
                    return m_writePos - m_readPos;

                return m_items.Length - (m_readPos - m_writePos);
            }
        }

        /// <summary>
        /// Called by the writer after the file has been moved away, so the new connection opens an
        /// empty file and receives a fresh Session row. On failure it reports the error and returns
        /// false, and the log being rebuilt at that moment is left without a command.
        /// </summary>
        public bool ReconfigExistingLogs()
        {
            lock (m_databaseLock)
            {
                try
                {
                    if (m_connection != null)
                        m_connection.Close();

                    CreateConnection();

                    foreach (Log log in m_logs.Values)
                    {
                        SQLiteCommand command = log.InsertCommand;
                        // Cleared first, so that if CreateTable throws, the writer skips this log
                        // rather than using the closed connection.
                        log.InsertCommand = null;

                        CreateTable(log);
                        // The prepared command is kept and only pointed at the new connection.
                        command.Connection = m_connection;

                        log.InsertCommand = command;
                    }
                }
                catch (SQLiteException ex)
                {
                    OnException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    OnException(ex);
                    return false;
                }

                return true;
            }
        }

        private void OnException(Exception exception)
        {
            if (Exception != null)
                Exception(exception);
        }

        /// <summary>
        /// Called only under the database lock, from GetLog and ReconfigExistingLogs.
        /// </summary>
        private void CreateConnection()
        {
            // Ensure directory exists.
            Directory.CreateDirectory(Path.GetDirectoryName(m_fileName));

            // Each attempt assigns m_connection anew, so a retry replaces a connection that failed
            // to open. After three failures, m_connection is cleared and the error passes to the
            // caller.
            try
            {
                PerformRetriableOperation(() =>
                {
                    // Connection string information:
                    // http://www.connectionstrings.com/sqlite

                    m_connection = new SQLiteConnection(string.Format("Data Source={0};", m_fileName));
                    m_connection.Open();
                });
            }
            catch (SQLiteException)
            {
                m_connection = null;
                throw;
            }

            // Create a session log to record the application session in which the other logs were written to.
            ILog sessionLog = GetLog("Session", new string[] { "Modified", "Machine Name", "IP Address", "Current User", "Application Domain", "Assembly Codebase", "Assembly Name", "Assembly Version", "Assembly Build Date" }, new DataType[] { DataType.INTEGER, DataType.TEXT });
            SessionInfo sessionInfo = new SessionInfo();
            // Nine fields but two types: Modified is INTEGER and the other fields reuse the last
            // type, TEXT. Session rows bypass Enabled, so the row is queued even when logging is
            // off.
            sessionLog.Append(0, sessionInfo.MachineName, sessionInfo.IPAddress, sessionInfo.CurrentUser, sessionInfo.ApplicationDomain, sessionInfo.AssemblyLocation, sessionInfo.AssemblyFullName, sessionInfo.AssemblyVersion, sessionInfo.AssemblyBuildDate);
        }

        /// <summary>
        /// Compares the existing columns, timestamp first, with the log's fields and types. Any
        /// difference, including a different column count, drops the table unless the name is
        /// registered; CREATE TABLE IF NOT EXISTS then builds it, and a matching table keeps its
        /// rows. Needs at least one field and one type, since Fields[0] and Types[0] are always
        /// read.
        /// </summary>
        private void CreateTable(Log log)
        {
            // Inspect schema definition for the Log's table.
            string[] restrictions = new string[] { null, null, log.Name, null, null };
            DataTable schema = m_connection.GetSchema("Columns", restrictions);

            bool dropTable = false;

            // Inspect the existing schema for the table (if any);
            // determine if it needs to be replaced.
            if (schema.Rows.Count > 0)
            {
                // Cannot reuse the table if the number of fields differ.
                if (schema.Rows.Count == log.Fields.Length + 1)
                {
                    // Schema has an extra DataRow at the beginning for the timestamp field
                    for (int i = 0; i < schema.Rows.Count; i++)
                    {
                        DataRow row = schema.Rows[i];

                        string existingField = row["COLUMN_NAME"].ToString();
                        string existingType = row["DATA_TYPE"].ToString().ToUpper();

                        string field;
                        DataType type;

                        if (i == 0)
                        {
                            field = "Timestamp";
                            type = DataType.INTEGER;
                        }
                        else
                        {
                            field = log.Fields[i - 1];

                            // Types may be shorter than Fields, and later fields reuse the last
                            // type. Example: fields a, b, c with types INTEGER, TEXT give a
                            // INTEGER, b TEXT, c TEXT.
                            if (i - 1 < log.Types.Length)
                                type = log.Types[i - 1];
                            else
                                type = log.Types[log.Types.Length - 1];
                        }

                        // The enum name is compared with the upper-cased DATA_TYPE value, and
                        // field names are compared case-sensitively.
                        if (!field.Equals(existingField) || !type.ToString().Equals(existingType))
                        {
                            dropTable = true;
                            break;
                        }
                    }
                }
                else
                    dropTable = true;
            }

            if (dropTable)
            {
                // A registered log still writes into this table, so it is not dropped; the
                // exception goes to the caller's catch.
                if (m_logs.ContainsKey(log.Name))
                    throw new ArgumentException(string.Format("A log with the name \"{0}\" is already in use with different parameters.", log.Name));

                PerformRetriableOperation(delegate
                {
                    using (SQLiteTransaction transaction = m_connection.BeginTransaction())
                    {
                        // Double quotes inside the name are doubled so it stays one quoted
                        // identifier.
                        using (SQLiteCommand command = new SQLiteCommand(string.Format("DROP TABLE \"{0}\"", log.Name.Replace("\"", "\"\"")), m_connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                });
            }

            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.Length = 0;
            // Example: log Temp with field Value of type REAL gives CREATE TABLE IF NOT EXISTS
            // 'Temp'(Timestamp INTEGER,'Value' REAL); with single quotes in names doubled.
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

                // Same type rule as the comparison above: fields past the end of Types take the
                // last type.
                if (i < log.Types.Length)
                    stringBuilder.Append(log.Types[i]);
                else
                    stringBuilder.Append(log.Types[log.Types.Length - 1]);
            }

            stringBuilder.Append(");");

            PerformRetriableOperation(delegate
            {
                using (SQLiteTransaction transaction = m_connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(stringBuilder.ToString(), m_connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// For a one-field log Temp, this builds INSERT INTO 'Temp' VALUES (?,?): one positional
        /// placeholder for the timestamp plus one per field, in column order, matching the columns
        /// CreateTable made.
        /// </summary>
        private void CreateInsertCommand(Log log)
        {
            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.Length = 0;
            stringBuilder.Append("INSERT INTO '");
            stringBuilder.Append(log.Name.Replace("'", "''"));
            stringBuilder.Append("' VALUES (?");

            for (int i = 0; i < log.Fields.Length; i++)
                stringBuilder.Append(",?");

            stringBuilder.Append(")");

            // Bound to the current connection; ReconfigExistingLogs repoints it after a rotation.
            log.InsertCommand = new SQLiteCommand(stringBuilder.ToString(), m_connection);

            // Add extra item at the beginning for the timestamp field.
            for (int i = 0, count = log.Fields.Length + 1; i < count; i++)
                log.InsertCommand.Parameters.Add(new SQLiteParameter());
        }

        /// <summary>
        /// Runs on the caller's thread. A wrong number of values, or any other failure here, is
        /// reported and turns Enabled off, which stops all later appends except Session rows.
        /// </summary>
        private void TimeStampedAppend(Log log, DateTime timeStamp, params object[] values)
        {
            try
            {
                if (m_disposed || (!Enabled && !"Session".Equals(log.Name)))
                    return;

                if (log.Fields.Length != values.Length)
                    throw new ArgumentException(string.Format("{0} parameters supplied. {1} required.", values.Length, log.Fields.Length));

                lock (m_items)
                {
                    // The writer blocks while the buffer is full. It gives up if logging is
                    // disabled or the manager disposed while it waits (the worker stops after one
                    // last batch), and at once if it holds the database lock (the Session row of a
                    // new connection): only the worker frees slots, and it needs that lock.
                    while (Count == m_items.Length - 1)
                    {
                        if (Monitor.IsEntered(m_databaseLock))
                            return;

                        int start = Environment.TickCount;
                        Monitor.Wait(m_items);
                        Console.WriteLine("DLog Wait {0} ms {1} items", Environment.TickCount - start, Count);

                        if (!Enabled || m_disposed)
                            return;
                    }

                    // Timestamps are stored as DateTime.Ticks, in 100-nanosecond units. The values
                    // array is kept by reference until the writer reads it.
                    m_items[m_writePos] = new Item(log, values, timeStamp.Ticks);
                    m_writePos = (m_writePos + 1) % m_items.Length;

                    // The worker is woken only once a full batch is waiting or the buffer is full.
                    // Smaller amounts stay queued until more arrive.
                    if ((Count >= ItemsPerTransaction || Count == m_items.Length - 1) && !m_processing)
                    {
                        // Example with the default batch of 500: the append that brings Count to
                        // 500 wakes the writer. With a batch size above 4999, only a full buffer
                        // of 4999 does.
                        m_processing = true;
                        Monitor.Pulse(m_items);
                    }
                }
            }
            catch(Exception ex)
            {
                OnException(ex);
                Enabled = false;
            }
        }

        /// <summary>
        /// Runs the operation up to three times with 100 ms pauses between tries, adding at most
        /// 200 ms of sleep, and rethrows the last SQLiteException after the third try. Other
        /// exception types leave at once, without a retry.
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

                if (i < 2)
                {
                    // Allow database to unlock
                    try
                    {
                        // An interrupt only cuts the pause short; the next attempt still runs.
                        Thread.Sleep(100);
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
            }

            throw exception;
        }

        /// <summary>
        /// Runs forever on a lowest-priority background thread, one pass per signal. Errors in a
        /// pass are reported, and the thread then waits for the next signal.
        /// </summary>
        private void CompressArchive()
        {
            Directory.CreateDirectory(m_archiveDirectory);

            while (true)
            {
                m_compressArchiveResetEvent.WaitOne();

                try
                {
                    // Only uncompressed .db files are picked up, so the .gz outputs of earlier
                    // passes are not compressed again.
                    string[] fileNames = Directory.GetFiles(m_archiveDirectory, "*.db");

                    if (fileNames.Length > 0)
                    {
                        foreach (string fileName in fileNames)
                        {
                            // Compress existing archives storing results in a .gz in original files place.
                            m_gzip.Compress(fileName, fileName + ".gz");
                            // The original is deleted only after Compress returns; if Compress
                            // throws, the pass stops and the .db file stays for the next pass.
                            File.Delete(fileName);
                        }

                        // Ensure there is room for a new archive below the limit.
                        double totalSize = 0;

                        // The total covers every file directly in the folder, not only the ones
                        // this thread produced.
                        FileInfo[] fileInfo = new DirectoryInfo(m_archiveDirectory).GetFiles();

                        foreach (FileInfo file in fileInfo)
                            totalSize = totalSize + file.Length / 1048576.0;

                        if (totalSize > MaxArchiveSize_megabytes)
                        {
                            // Deletion follows the order FileInfoComparer gives for access time
                            // and stops once the total is within the limit. Example: limit 500,
                            // total 530, first files 20 and 15 MB: both are deleted, leaving 495.
                            Array.Sort(fileInfo, new FileInfoComparer(CompareBy.AccessedTime));

                            for (int index = 0; index < fileInfo.Length && totalSize > MaxArchiveSize_megabytes; index++)
                            {
                                totalSize = totalSize - fileInfo[index].Length / 1048576.0;
                                fileInfo[index].Delete();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnException(ex);
                }
            }
        }

        #endregion

        #region Private Nested Types

        /// <summary>
        /// Handle returned to callers; its appends forward to the owning manager, which checks the
        /// value count and queues the row.
        /// </summary>
        private class Log : ILog
        {
            #region Private Fields

            private LogManager m_logManager;

            #endregion

            #region Constructors

            public Log(LogManager logManager, string name, string[] fields, DataType[] types)
            {
                m_logManager = logManager;
                Name = name;
                Fields = fields;
                Types = types;
            }

            #endregion

            #region Public Members

            public string Name { get; private set; }

            public string[] Fields { get; private set; }

            public DataType[] Types { get; private set; }

            /// <summary>
            /// Set and cleared by the manager; null makes the writer skip this log's rows.
            /// </summary>
            public SQLiteCommand InsertCommand { get; set; }

            public void Append(params object[] values)
            {
                // Stamps the row with local time from DateTime.Now.
                TimeStampedAppend(DateTime.Now, values);
            }

            public void TimeStampedAppend(DateTime timeStamp, params object[] values)
            {
                m_logManager.TimeStampedAppend(this, timeStamp, values);
            }

            #endregion
        }

        /// <summary>
        /// One queued row: its log, the values in field order, and the timestamp in ticks.
        /// </summary>
        private class Item
        {
            #region Constructors

            public Item(Log log, object[] values, long ticks)
            {
                Log = log;
                Values = values;
                Ticks = ticks;
            }

            #endregion

            #region Public Members

            public Log Log { get; private set; }

            public object[] Values { get; private set; }

            public long Ticks { get; private set; }

            #endregion
        }
        /// <summary>
        /// Instance field initializers run before the constructor body, so this lock already exists
        /// when the constructor's FileName assignment takes it.
        /// </summary>
        private readonly object m_databaseLock = new object();

        #endregion
    }
}
