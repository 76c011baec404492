/*
 * Carries a subscription request by name, serialised as the two-element array [code, name], built
 * from a name or a parsed array.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class SubscribeMessage : Message
    {
        public string Name { get; set; }

        public SubscribeMessage(string name)
        {
            Name = name;
        }

        public SubscribeMessage(JArray array)
        {
            // Fewer than two elements throws MessageParsingException carrying the offending array;
            // only index 1 is read.
            if (array.Count < 2)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            Name = (string)array[1];
        }

        public override object[] ToArray()
        {
            return new object[]
            {
                (int)MessageType.Subscribe,
                Name,
            };
        }
    }
}
