/*
 * Welcome message holding a session id, a protocol name, a protocol version and a software version
 * string. It serializes to a five-element array led by type code 0 and parses back from the same
 * layout, reading the four fields from indices 1 to 4.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Wellebex.Bpim {

  public class WelcomeMessage : Message {
    public string SessionId { get; set; }
    public string ProtocolName { get; set; }
    public string ProtocolVersion { get; set; }
    public string SoftwareVersion { get; set; }
    public WelcomeMessage(string sessionId, string protocolName, string protocolVersion, string softwareVersion) {
      MessageType = MessageTypes.Welcome;
      SessionId = sessionId;
      ProtocolName = protocolName;
      ProtocolVersion = protocolVersion;
      SoftwareVersion = softwareVersion;
    }

    public WelcomeMessage(JsonArray array) {
      MessageType = MessageTypes.Welcome;
      // Arrays with fewer than five elements are rejected, while longer arrays parse with the
      // extra elements ignored.
      if (array.Count < 5) {
        throw new MessageParsingException("Wrong number of array arguments", array);
      }
      // Each field throws its own message when null, so the exception shows which position failed.
      SessionId = (string?)array[1] ?? throw new MessageParsingException("Null sessionId", array);
      ProtocolName = (string?)array[2] ?? throw new MessageParsingException("Null protocolName", array);
      ProtocolVersion = (string?)array[3] ?? throw new MessageParsingException("Null protocolVersion", array);
      SoftwareVersion = (string?)array[4] ?? throw new MessageParsingException("Null softwareVersion", array);
    }

    public override List<object?> ToList() {
      return [ 
        (int)MessageType,
        SessionId,
        ProtocolName,
        ProtocolVersion,
        SoftwareVersion,
       ];
    }
  }

}
