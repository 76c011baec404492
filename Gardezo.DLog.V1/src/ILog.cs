/*
 * Appends one row of field values, stamped now or at a given time.
 */
using System;

namespace Gardezo.DLog
{
    public interface ILog
    {
        void Append(params object[] values);

        void TimeStampedAppend(DateTime timeStamp, params object[] values);
    }
}
