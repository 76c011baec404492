/*
 * Exception for connection failures, optionally wrapping the underlying cause as InnerException.
 */
using System;

namespace Mirotix.Platform {
    public class ConnectionException : Exception {
        public ConnectionException(string message) : base(message) {}

        public ConnectionException(string message, Exception innerException) : base(message, innerException) {}
    }
}
