/*
 * Exception type for ACE device and sensor failures, carrying only a message.
 */
using System;

namespace Gardezo.AceDriver
{
    public class AceException : Exception
    {
        public AceException(string message)
            : base(message)
        {
        }
    }
}
