/*
 * An exception type with a message and an optional inner exception. The USB detector catches it
 * when counting devices fails.
 */
using System;

namespace Gardezo.FtdiSharp
{
    public class FTDIException : Exception
    {
        public FTDIException(string message) : base(message)
        {
        }

        public FTDIException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
