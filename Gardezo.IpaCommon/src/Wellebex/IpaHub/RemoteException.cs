/*
 * Exception for an error reported by the remote side. The summary becomes the message, and
 * ToString appends the details after the base text.
 */
using System;

namespace Wellebex.IpaHub
{
    public class RemoteException : Exception
    {
        public string Type { get; private set; }
        public string Details { get; private set; }

        public RemoteException(string type, string summary, string details)
            : base(summary)
        {
            Type = type;
            Details = details;
        }

        public override string ToString()
        {
            return base.ToString() + "\nDetails: " + Details;
        }
    }
}
