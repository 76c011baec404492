using System;

namespace Gardezo.IqaCore
{
    /// <summary>
    /// Class used to define the Command event.
    /// </summary>
    public class CommandInfo : CoreEvent
    {
        /// <summary>
        /// All fields are readonly and set once by the internal constructor, so a CommandInfo never
        /// changes after it is raised and only this assembly can create one.
        /// </summary>
        private readonly string m_name;
        private readonly int m_count;
        /// <summary>
        /// The three times are separate int millisecond values; nothing here adds them or checks
        /// that they are non-negative.
        /// </summary>
        private readonly int m_idleTime_ms;
        private readonly int m_waitTime_ms;
        private readonly int m_runTime_ms;
        /// <summary>
        /// Null or empty exception text stands for a command that finished without error; the value
        /// is passed through unchanged, so callers must handle null.
        /// </summary>
        private readonly string m_exception;

        /// <summary>
        /// Consructor
        /// </summary>
        /// <param name="name">The command name, as pushed as IqaCommandName or sent to SendJson().</param>
        /// <param name="count">The command count, as sent to Push() or SendJson().</param>
        /// <param name="idleTime_ms">The command idle time, in milliseconds.</param>
        /// <param name="waitTime_ms">The command wait time, in milliseconds.</param>
        /// <param name="runTime_ms">The command run time, in millisecond.</param>
        /// <param name="exception">The error string, if there was an error.</param>
        internal CommandInfo(string name, int count, int idleTime_ms, int waitTime_ms, int runTime_ms, string exception)
        {
            // The name is stored without validation and may be null if the caller passes null.
            m_name = name;
            // Count is kept as given, including zero or negative values, since no range check is
            // made.
            m_count = count;
            m_idleTime_ms = idleTime_ms;
            // Wait time is stored apart from idle and run time so each phase can be reported on
            // its own.
            m_waitTime_ms = waitTime_ms;
            m_runTime_ms = runTime_ms;
            m_exception = exception;
        }

        /// <summary>
        /// Gets the command name.
        /// </summary>
        /// <value>
        /// The command name, as pushed as IqaCommandName or sent to SendJson()
        /// </value>
        public string Name { get { return m_name; } }

        /// <summary>
        /// Gets the command count.
        /// </summary>
        /// <value>
        /// The command count, as sent to Push() or SendJson().
        /// </value>
        public int Count { get { return m_count; } }

        /// <summary>
        /// Gets the command idle time.
        /// </summary>
        /// <value>
        /// The command idle time, in milliseconds.
        /// </value>
        public int IdleTime_ms { get { return m_idleTime_ms; } }

        /// <summary>
        /// Gets the command wait time.
        /// </summary>
        /// <value>
        /// The command wait time, in milliseconds.
        /// </value>
        public int WaitTime_ms { get { return m_waitTime_ms; } }

        /// <summary>
        /// Gets the command run time.
        /// </summary>
        /// <value>
        /// The command run time, in milliseconds.
        /// </value>
        public int RunTime_ms { get { return m_runTime_ms; } }

        /// <summary>
        /// Gets the exception string.
        /// </summary>
        /// <value>
        /// The command exception string if there was an exception.
        /// </value>
        public string Exception { get { return m_exception; } }
    }
}
