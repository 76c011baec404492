/*
 * Unsubscribe message carrying one name in the JSON array layout [type code, name]. The array
 * constructor needs at least two elements, ignores any extras and does not check element 0, and
 * ToArray writes the same layout back.
 */
using Newtonsoft.Json.Linq;

namespace Wellebex.IpaHub
{
    public class UnsubscribeMessage : Message
    {
        public string Name { get; set; }

        public UnsubscribeMessage(string name)
        {
            this.MessageType = MessageTypes.Unsubscribe;
            this.Name = name;
        }

        public UnsubscribeMessage(JArray array)
        {
            this.MessageType = MessageTypes.Unsubscribe;

            if (array.Count < 2)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            this.Name = (string)array[1];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.Unsubscribe, this.Name };
        }
    }
}
