/*
 * Base for wire messages. Each subclass lays itself out as an array whose first slot is its
 * message type as an int. ToJson serializes that array with enums written as strings and
 * null-valued object properties dropped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    abstract class Message
    {
        static JsonSerializerSettings settings = new JsonSerializerSettings()
        {
            Converters = new List<JsonConverter>() { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        public string ToJson()
        {
            return JsonConvert.SerializeObject(ToArray(), settings);
        }

        public abstract object[] ToArray();
    }
}
