/*
 * Reports transport failures, optionally wrapping an inner exception;
 * WebSocketClientTransport.Open throws it for an empty host or a zero port.
 */
using System;

namespace Wellebex.IpaHub
{
    public class TransportException : Exception
    {
        public TransportException(string message) : base(message)
        {

        }

        public TransportException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
