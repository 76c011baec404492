/*
 * Welcome message with a session id, protocol name, protocol version and software version. It is
 * read from and written to the JSON array [type code, sessionId, protocolName, protocolVersion,
 * softwareVersion], with the same element order in both directions.
 */
using Newtonsoft.Json.Linq;

namespace Wellebex.IpaHub
{
    public class WelcomeMessage : Message
    {

        public string SessionId { get; set; }
        public string ProtocolName { get; set; }
        public string ProtocolVersion { get; set; }
        public string SoftwareVersion { get; set; }

        public WelcomeMessage(string sessionId, string protocolName, string protocolVersion, string softwareVersion)
        {
            this.MessageType = MessageTypes.Welcome;
            this.SessionId = sessionId;
            this.ProtocolName = protocolName;
            this.ProtocolVersion = protocolVersion;
            this.SoftwareVersion = softwareVersion;
        }

        public WelcomeMessage(JArray array)
        {
            this.MessageType = MessageTypes.Welcome;

            // Fewer than five elements throw before any field is set. Element 0, the type code, is
            // not checked here, and extra elements are ignored.
            if (array.Count < 5)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            this.SessionId = (string)array[1];
            this.ProtocolName = (string)array[2];
            this.ProtocolVersion = (string)array[3];
            this.SoftwareVersion = (string)array[4];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.Welcome, this.SessionId, this.ProtocolName, this.ProtocolVersion, this.SoftwareVersion };
        }
    }
}
