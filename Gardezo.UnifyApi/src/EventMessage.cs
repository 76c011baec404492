/*
 * Represents an event as [Event, name, arg1, arg2, ...]; unlike a call, it carries no call id.
 * Parsing needs at least two slots and keeps the arguments as JSON tokens.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Gardezo.UnifyApi
{
    class EventMessage : Message
    {
        public string Name { get; set; }
        public object[] Args { get; set; }

        public EventMessage(string name, object[] args)
        {
            Name = name;
            Args = args;
        }

        public EventMessage(JArray array)
        {
            if (array.Count < 2)
                throw new MessageParsingException("Wrong number of array arguments", array);

            Name = (string)array[1];
            // Two slots give no arguments; four slots give two, taken from indexes 2 and 3.
            Args = new object[array.Count - 2];
            for (int i = 2; i < array.Count; i++)
                Args[i - 2] = array[i];
        }

        public override object[] ToArray()
        {
            var array = new object[Args.Length + 2];
            array[0] = (int)MessageType.Event;
            array[1] = Name;
            for (int i = 0; i < Args.Length; i++)
                array[i + 2] = Args[i];
            return array;
        }
    }
}
