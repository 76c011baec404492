
/*
 * Defines four message kinds (call, call result, call error and event) and converts each between
 * typed properties and a flat positional list. Each class has two constructors. One builds the
 * message from values for sending; the other reads a parsed JsonArray. The array constructors
 * start reading at index 1 and never inspect index 0. ToList puts the numeric MessageTypes tag
 * first, then the fields in the same order the array constructor reads them, so the two stay
 * symmetric.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace Wellebex.Bpim
{
    public class CallErrorMessage : Message
    {
        public string CallId { get; set; }
        public string Type { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        public CallErrorMessage(string callId, Exception ex)
        {
            MessageType = MessageTypes.CallError;

            CallId = callId;
            // FullName is nullable, so the fallback keeps Type non-null.
            Type = ex.GetType().FullName ?? "Unknown error type";
            Summary = ex.Message;
            // Exception.ToString includes the type, message and stack trace, so Details carries
            // more than Summary.
            Details = ex.ToString();
        }

        public CallErrorMessage(JsonArray array)
        {
            MessageType = MessageTypes.CallError;

            // Needs the tag plus four fields; elements past index 4 are ignored.
            if (array.Count < 5)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            // A JSON null gives null and triggers the throw. A non-string element fails inside the
            // cast itself, so it throws the cast's own exception rather than
            // MessageParsingException.
            CallId = (string?)array[1] ?? throw new MessageParsingException("Null callId", array);
            Type = (string?)array[2] ?? throw new MessageParsingException("Null type", array);
            Summary = (string?)array[3] ?? throw new MessageParsingException("Null summary", array);
            Details = (string?)array[4] ?? throw new MessageParsingException("Null details", array);
        }

        public override List<object> ToList()
        {
            // Positions 1 to 4 match the indices read by the JsonArray constructor.
            return new List<object> { (int)MessageTypes.CallError, CallId!, Type!, Summary!, Details! };
        }
    }

    public class CallMessage : Message
    {
        public string CallId { get; set; }
        public string Name { get; set; }
        public object[] Args { get; set; }

        public CallMessage(string callId, string name, params object[] args) {

            MessageType = MessageTypes.Call;

            CallId = callId;
            Name = name;
            Args = args;
        }

        public CallMessage(JsonArray array) {

            MessageType = MessageTypes.Call;

            // The tag, callId and name are required; every later element becomes an argument. For
            // example, a 5-element array yields Args of length 2, taken from indices 3 and 4.
            if (array.Count < 3)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            CallId = (string?)array[1] ?? throw new MessageParsingException("Null callId", array);
            Name = (string?)array[2] ?? throw new MessageParsingException("Null name", array); ;
            Args = new object[array.Count - 3];
            for (int i = 3; i < array.Count; i++)
            {
                // Arguments stay as JsonNode instances, or null for a JSON null, not converted CLR
                // values.
                Args[i - 3] = array[i];
            }
        }

        public override List<object> ToList()
        {
            var list = new List<object> { (int)MessageTypes.Call, CallId, Name };
            // Arguments are appended flat after the name, so a parsed copy recovers them in the
            // same order.
            list.AddRange(Args);
            return list;
        }
    }

    public class CallResultMessage : Message
    {
        public string CallId { get; set; }
        public object? Result { get; set; }

        public CallResultMessage(string callId, object? result) {

            MessageType = MessageTypes.CallResult;

            CallId = callId;
            Result = result;
        }

        public CallResultMessage(JsonArray array) {

            MessageType = MessageTypes.CallResult;

            if (array.Count < 3)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            CallId = (string?)array[1] ?? throw new MessageParsingException("Null callId", array);
            // Result is not validated and may be null; elements after index 2 are dropped.
            Result = array[2];
        }

        public override List<object> ToList()
        {
            // The null-forgiving operator only silences the compiler, so a null Result still goes
            // into the list as null.
            return new List<object> { (int)MessageTypes.CallResult, CallId!, Result! };
        } 
    }

    public class EventMessage : Message
    {
        public string Name { get; set; }
        public object[] Args { get; set; }

        public EventMessage(string name, params object[] args)
        {
            MessageType = MessageTypes.Event;

            Name = name;
            Args = args;
        }

        public EventMessage(JsonArray array)
        {
            MessageType = MessageTypes.Event;

            if (array.Count < 2)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            Name = (string?)array[1] ?? throw new MessageParsingException("Null name", array);
            // With exactly two elements, Args is empty.
            Args = new object[array.Count - 2];
            for (int i = 2; i < array.Count; i++)
            {
                Args[i - 2] = array[i];
            }

        }

        public override List<object> ToList()
        {
            // Same layout as CallMessage but without a callId, so arguments begin at index 2.
            var list = new List<object> { (int)MessageTypes.Event, Name };
            list.AddRange(Args);
            return list;
        }       
    }
}
