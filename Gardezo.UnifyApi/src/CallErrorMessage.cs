/*
 * Represents a call failure as the array [CallError, callId, type, summary, details]. It is built
 * either from a local exception, taking its full type name, its message and its whole ToString
 * text, or parsed from a received JSON array. Slot 0 of that array holds the message type and is
 * not read back.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Gardezo.UnifyApi
{
    class CallErrorMessage : Message
    {
        public string CallId { get; set; }
        public string Type { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        public CallErrorMessage(string callId, Exception ex)
        {
            CallId = callId;
            Type = ex.GetType().FullName;
            Summary = ex.Message;
            Details = ex.ToString();
        }

        public CallErrorMessage(JArray array)
        {
            if (array.Count < 5)
                throw new MessageParsingException("Wrong number of array arguments", array);

            CallId = (string)array[1];
            Type = (string)array[2];
            Summary = (string)array[3];
            Details = (string)array[4];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageType.CallError, CallId, Type, Summary, Details };
        }
    }
}
