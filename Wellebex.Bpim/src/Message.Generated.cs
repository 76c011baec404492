/*
 * Each message subclass supplies its contents as an ordered list, which ToJson serializes as a
 * JSON array through the source-generated context.
 */
namespace Wellebex.Bpim
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public abstract class Message
    {
        public MessageTypes MessageType { get; protected set; }

        public string ToJson()
        {
            return JsonSerializer.Serialize(ToList(), WellebexBpimSourceGenerationContext.Default.ListObject);
        }
        public abstract List<object> ToList();
    }
}
