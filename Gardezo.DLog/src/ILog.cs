using System;

namespace Gardezo.DLog
{
    /// <summary>
    /// This interface defines a log.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Add a new set of values to this log.
        /// </summary>
        /// <param name="values">Values to be added to this log beginning
        /// with the first field of the log.</param>
        void Append(params object[] values);

        /// <summary>
        /// Adds new set of values to this log with a time stamp.
        /// </summary>
        /// <param name="timeStamp">Time stamp to apply to this set of values</param>
        /// <param name="values">Values to be added to this log beginning with
        /// the first field of the log.</param>
        void TimeStampedAppend(DateTime timeStamp, params object[] values);
    }
}
