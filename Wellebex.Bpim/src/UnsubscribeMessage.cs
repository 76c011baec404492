/*
 * Unsubscribe message holding one name: ToList turns new UnsubscribeMessage("news") into [5,
 * "news"], and the array constructor reads the name back from index 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Wellebex.Bpim {

  public class UnsubscribeMessage : Message {
    public string Name { get; set; }

    public UnsubscribeMessage(string name) {
      MessageType = MessageTypes.Unsubscribe;
      Name = name;
    }

    public UnsubscribeMessage(JsonArray array) {
      MessageType = MessageTypes.Unsubscribe;
      // Only a minimum length is enforced, so extra trailing elements are accepted and ignored.
      if (array.Count < 2) {
        throw new MessageParsingException("Wrong number of array arguments", array);
      }
      Name = (string?)array[1] ?? throw new MessageParsingException("Null name", array);
    }

    public override List<object?> ToList() {
      return [ 
        (int)MessageType,
        Name,
      ];
    }
  }

}
