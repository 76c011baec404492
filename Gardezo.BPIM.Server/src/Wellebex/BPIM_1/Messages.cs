/*
 * Defines three protocol messages. Each one converts both ways between a typed object and a JSON
 * array whose first element is the integer message type. The value constructor builds a message
 * for sending, the JArray constructor parses a received array, and ToArray produces the array form
 * to serialize. For example, SubscribeMessage("news") gives [(int)Subscribe, "news"], and parsing
 * that array back yields Name "news".
 */
using Newtonsoft.Json.Linq;

namespace Wellebex.BPIM_1
{
    public class SubscribeMessage : Message
    {
        public string Name { get; set; }

        public SubscribeMessage(string name)
        {
            MessageType = MessageTypes.Subscribe;
            Name = name;
        }

        public SubscribeMessage(JArray array)
        {
            MessageType = MessageTypes.Subscribe;

            // Index 0 is not read here and only the length is checked, so [x] throws while [x,
            // "a", "b"] parses and the extra element is ignored.
            if (array.Count < 2)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            // Newtonsoft's explicit string conversion turns a JSON null into a null Name.
            Name = (string)array[1];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.Subscribe, Name };
        }
    }

    public class UnsubscribeMessage : Message
    {
        public string Name { get; set; }

        public UnsubscribeMessage(string name)
        {
            MessageType = MessageTypes.Unsubscribe;
            Name = name;
        }

        public UnsubscribeMessage(JArray array)
        {
            MessageType = MessageTypes.Unsubscribe;

            if (array.Count < 2)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            Name = (string)array[1];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.Unsubscribe, Name };
        }
    }

    public class WelcomeMessage : Message
    {
        public string SessionId { get; set; }
        public string ProtocolName { get; set; }
        public string ProtocolVersion { get; set; }
        public string SoftwareVersion { get; set; }

        public WelcomeMessage(string sessionId, string protocolName, string protocolVersion, string softwareVersion)
        {
            MessageType = MessageTypes.Welcome;
            SessionId = sessionId;
            ProtocolName = protocolName;
            ProtocolVersion = protocolVersion;
            SoftwareVersion = softwareVersion;
        }

        public WelcomeMessage(JArray array)
        {
            MessageType = MessageTypes.Welcome;

            // Needs the type code plus four strings, read in the same order that ToArray writes
            // them.
            if (array.Count < 5)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            SessionId = (string)array[1];
            ProtocolName = (string)array[2];
            ProtocolVersion = (string)array[3];
            SoftwareVersion = (string)array[4];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.Welcome, SessionId, ProtocolName, ProtocolVersion, SoftwareVersion };
        }
    }
}
