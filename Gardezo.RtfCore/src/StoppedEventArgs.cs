/*
 * Event data carrying whether a stop was canceled and the exception passed with it.
 */
using System;
 
namespace Gardezo.RtfCore
{ 
    public class StoppedEventArgs : EventArgs
    {
        public StoppedEventArgs(bool canceled, Exception exception)
        {
            Canceled = canceled;
            Exception = exception;
        }
        public bool Canceled { get; private set; }
        public Exception Exception { get; private set; }
    }
}
