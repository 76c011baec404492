/*
 * Carries an unsubscription by name, serialised as the two-element array [code, name], built from
 * a name or a parsed array.
 */
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class UnsubscribeMessage : Message
    {
        public string Name { get; set; }

        public UnsubscribeMessage(string name)
        {
            Name = name;
        }

        public UnsubscribeMessage(JArray array)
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
                (int)MessageType.Unsubscribe,
                Name,
            };
        }
    }
}
