using System;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Exception throw for Gardezo RPC transport exception.
    /// </summary>
    public class TransportException : Exception
    {
        /// <summary>
        /// Raised for transport-level failures. The second overload keeps the underlying cause as
        /// InnerException.
        /// </summary>
        public TransportException(string message) : base(message)
        {
        }
        public TransportException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
