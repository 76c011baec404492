/*
 * Models an event message as a JSON array: the event type code, then the event name, then the
 * arguments. It is built from a name and arguments, or parsed from a JArray, and ToArray flattens
 * it back for serialization.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Wellebex.IpaHub
{
    // Messages are actually JSON arrays with the following callback-like semantics :
    //
    //   [6, EVENT_NAME, ...arguments]                       Event

    public class EventMessage : Message
    {
        public string Name { get; set; }
        public object[] Args { get; set; }

        public EventMessage(string name, params object[] args)
        {
            MessageType = MessageTypes.Event;
            Name = name;
            Args = args ?? new object[0];
        }

        public EventMessage(JArray array)
        {
            MessageType = MessageTypes.Event;
            // Only index 1 must exist, and element 0 is not checked here; for example [6,"x",1,2]
            // gives the name "x" and two JToken arguments.
            if (array.Count < 2)
                throw new MessageParsingException("Wrong number of array arguments", array);

            Name = (string)array[1];
            Args = new object[array.Count - 2];
            for (int i = 2; i < array.Count; i++)
                Args[i - 2] = array[i];
        }

        public override object[] ToArray()
        {
            object[] array = new object[2 + Args.Length];
            array[0] = (int)MessageTypes.Event;
            array[1] = Name;
            for (int i = 0; i < Args.Length; i++)
                array[2 + i] = Args[i];
            return array;
        }
    }
}
