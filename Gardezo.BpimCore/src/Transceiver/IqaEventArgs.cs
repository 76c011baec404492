/*
 * Holds one text message read by the event client and the IP address of the server it came from.
 */
using System;
using System.Net;

namespace Gardezo.BpimCore.Transceiver
{
    public class IqaEventArgs : System.EventArgs
    {
        public IqaEventArgs(string message, IPAddress ipAddress)
        {
            Message = message;
            IpAddress = ipAddress;
        }

        public string Message { get; private set; }
        public IPAddress IpAddress { get; private set; }
    }
}
