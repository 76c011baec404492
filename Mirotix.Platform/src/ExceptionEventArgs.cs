/*
 * Event arguments carrying one exception; the shared Empty instance carries null instead.
 */
using System;

namespace Mirotix.Platform {
    public class ExceptionEventArgs : EventArgs {
        public static readonly ExceptionEventArgs Empty = new ExceptionEventArgs(null);

        public ExceptionEventArgs(Exception e) {
            Exception = e;
        }

        public Exception Exception { get; private set; }
    }
}
