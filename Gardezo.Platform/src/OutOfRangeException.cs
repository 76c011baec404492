/*
 * An exception that also carries the rejected value in the public Value field, with an optional
 * inner exception.
 */
using System;

namespace Gardezo.Platform
{
    public class OutOfRangeException : Exception
    {
        public object Value;

        public OutOfRangeException(string message, object value) : this(message, value, null)
        {
        }

        public OutOfRangeException(string message, object value, Exception innerException) : base(message, innerException)
        {
            Value = value;
        }
    }
}
