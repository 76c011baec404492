/*
 * Carries an error reported by the other side: the summary becomes the message, and ToString
 * appends the remote details on a new line.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class RemoteException : Exception
    {
        public string Type { get; private set; }
        public string Details { get; private set; }

        public RemoteException(string type, string summary, string details) : base(summary)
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
