/*
 * Raised when a received array cannot be parsed; it keeps the offending array alongside the
 * message.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Gardezo.UnifyApi
{
    public class MessageParsingException : Exception
    {
        public JArray Array { get; set; }

        public MessageParsingException(string message, JArray array) : base(message)
        {
            Array = array;
        }
    }
}
