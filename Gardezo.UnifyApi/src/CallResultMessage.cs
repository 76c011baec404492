/*
 * Represents a call's return value as [CallResult, callId, result]. When parsed, the result stays
 * a raw JSON token, and any slots after index 2 are ignored.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Gardezo.UnifyApi
{
    class CallResultMessage : Message
    {
        public string CallId { get; set; }
        public object Result { get; set; }

        public CallResultMessage(string callId, object result)
        {
            CallId = callId;
            Result = result;
        }

        public CallResultMessage(JArray array)
        {
            if (array.Count < 3)
                throw new MessageParsingException("Wrong number of array arguments", array);

            CallId = (string)array[1];
            Result = array[2];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageType.CallResult, CallId, Result };
        }
    }
}
