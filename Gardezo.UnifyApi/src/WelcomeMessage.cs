/*
 * Holds the session greeting as [code, sessionId, protocolName, protocolVersion, softwareVersion],
 * built from four strings or from a parsed JSON array; the element order in ToArray and in the
 * parsing constructor must stay matched.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class WelcomeMessage : Message
    {
        public string SessionId { get; set; }
        public string ProtocolName { get; set; }
        public string ProtocolVersion { get; set; }
        public string SoftwareVersion { get; set; }

        public WelcomeMessage(string sessionId, string protocolName, string protocolVersion, string softwareVersion)
        {
            SessionId = sessionId;
            ProtocolName = protocolName;
            ProtocolVersion = protocolVersion;
            SoftwareVersion = softwareVersion;
        }

        public WelcomeMessage(JArray array)
        {
            // Five elements are required, index 0 being the code, which this constructor does not
            // check.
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
            // Index 0 is MessageType.Welcome, value 0, cast to int so it is written as a number
            // rather than a name.
            return new object[]
            {
                (int)MessageType.Welcome,
                SessionId,
                ProtocolName,
                ProtocolVersion,
                SoftwareVersion,
            };
        }
    }
}
