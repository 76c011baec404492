/*
 * Looks up a key on a JSON token and folds a missing key, an explicit JSON null and an undefined
 * value into one C# null.
 */
using Newtonsoft.Json.Linq;

namespace Gardezo.Platform.Extensions
{
    public static class JsonExtensions
    {
        public static JToken GetIfNotNull(this JToken token, string key)
        {
            JToken value = token[key];
            if(value != null &&
            value.Type != JTokenType.Null &&
            value.Type != JTokenType.Undefined)
            {
                return value;
            }
            else
            {
                return null;
            }
        }
    }
}
