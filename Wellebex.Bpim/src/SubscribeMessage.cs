/*
 * Subscribe message holding a single name, built directly or parsed from a JSON array whose
 * element at index 1 holds the name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Wellebex.Bpim {

  public class SubscribeMessage : Message {
    public string Name { get; set; }

    public SubscribeMessage(string name) {
      MessageType = MessageTypes.Subscribe;
      Name = name;
    }

    public SubscribeMessage(JsonArray array) {
      MessageType = MessageTypes.Subscribe;
      if (array.Count < 2) {
        throw new MessageParsingException("Wrong number of array arguments", array);
      }
      // Element 0, the type code, is not checked here, and any elements after index 1 are ignored.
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
