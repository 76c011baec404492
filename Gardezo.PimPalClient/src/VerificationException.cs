/*
 * Exception that carries a separate Reason string alongside its message.
 */
using System;

namespace Gardezo.PimPalClient
{
    public class VerificationException(string reason, string message) : Exception(message)
    {
        public string Reason { get; } = reason;
    }
}
