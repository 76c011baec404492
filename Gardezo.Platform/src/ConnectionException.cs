/*
 * Exception whose two constructors, message only and message with inner exception, both forward to
 * Exception.
 */
namespace Gardezo.Platform;

using System;

public class ConnectionException : Exception
{
    public ConnectionException(string message)
        : base(message)
    {
    }

    public ConnectionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
