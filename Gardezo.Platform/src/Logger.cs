/*
 * Writes lines to a caller-supplied StreamWriter, optionally prefixed with the time elapsed since
 * construction, holding a lock around each write and flushing after every line. Nothing is written
 * while disabled or when the stream is missing or not writable; the parameterless constructor
 * gives such a disabled logger.
 */
using System.Diagnostics;
using System.IO;

namespace Gardezo.Platform
{
    public class Logger : ILogger
    {
        private readonly Stopwatch m_stopwatch = new Stopwatch();
        private readonly object m_lock = new object();

        public Logger() : this(null, false)
        {
        }

        public Logger(StreamWriter stream, bool enabled = true, bool logTimestamps = true)
        {
            Stream = stream;
            Enabled = enabled;
            LogTimestamps = logTimestamps;

            m_stopwatch.Start();
        }

        public StreamWriter Stream { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Whether each line starts with the time since construction.
        /// </summary>
        public bool LogTimestamps { get; set; }

        public void Log(string value)
        {
            if (Enabled)
            {
                var span = m_stopwatch.Elapsed;

                if (Stream != null && Stream.BaseStream != null && Stream.BaseStream.CanWrite)
                {
                    lock (m_lock)
                    {
                        // Minutes come from TotalMinutes and can pass 59; 125.042 seconds prints
                        // as 2:05.042 followed by a tab.
                        var minutes = (int)span.TotalMinutes;
                        if (LogTimestamps)
                            Stream.Write("{0:0}:{1:00}.{2:000}\t", minutes, span.Seconds, span.Milliseconds);
                        Stream.WriteLine(value);
                        Stream.Flush();
                    }
                }
                else lock (m_lock)
                    {
                    }
            }
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }
    }
}
