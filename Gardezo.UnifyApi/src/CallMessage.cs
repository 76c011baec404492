/*
 * Represents a remote call as the array [Call, callId, name, arg1, arg2, ...] with any number of
 * trailing arguments. Parsing needs at least three slots and keeps the arguments as JSON tokens;
 * serializing writes them back in the same order.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Gardezo.UnifyApi
{
    class CallMessage : Message
    {
        public string CallId { get; set; }
        public string Name { get; set; }
        public object[] Args { get; set; }

        public CallMessage(string callId, string name, object[] args)
        {
            CallId = callId;
            Name = name;
            Args = args;
        }

        public CallMessage(JArray array)
        {
            if (array.Count < 3)
                throw new MessageParsingException("Wrong number of array arguments", array);

            CallId = (string)array[1];
            Name = (string)array[2];
            // Three slots give zero arguments; five slots give two, taken from indexes 3 and 4.
            Args = new object[array.Count - 3];
            for (int i = 3; i < array.Count; i++)
                Args[i - 3] = array[i];
        }

        public override object[] ToArray()
        {
            var array = new object[Args.Length + 3];
            array[0] = (int)MessageType.Call;
            array[1] = CallId;
            array[2] = Name;
            for (int i = 0; i < Args.Length; i++)
                array[i + 3] = Args[i];
            return array;
        }
    }
}
