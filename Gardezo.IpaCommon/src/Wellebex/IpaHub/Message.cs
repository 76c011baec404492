/*
 * Base class for protocol messages. Subclasses supply ToArray, and ToJson serializes that array
 * with shared settings that write enums as names and drop null values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Wellebex.IpaHub
{
    public abstract class Message
    {
        public abstract object[] ToArray();

        public MessageTypes MessageType { get; protected set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(ToArray(), settings);
        }

        protected Message()
        {
        }

        static JsonSerializerSettings settings = new JsonSerializerSettings
        {
            Converters = new[] { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
