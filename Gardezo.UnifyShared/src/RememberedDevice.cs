/*
 * Converts a remembered device record to and from a JSON object with the keys identifier, model,
 * deviceType, connectionType and connectionString. FromJToken reads those keys back into the five
 * properties and ToJObject writes them under the same names, so both methods must change together
 * when a property is added or renamed.
 */
using Gardezo.Platform.ProtoMan;
using Gardezo.UnifyShared.Data;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyShared
{
    public class RememberedDevice
    {
        public string Identifier { get; set; }
        public string Model { get; set; }
        public DeviceType DeviceType { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public string ConnectionString { get; set; }

        public static RememberedDevice FromJToken(JToken token)
        {
            if (token is JObject obj)
            {
                return new RememberedDevice
                {
                    Identifier = (string)obj["identifier"],
                    Model = (string)obj["model"],
                    DeviceType = obj["deviceType"].ToEnum<DeviceType>(),
                    ConnectionType = obj["connectionType"].ToEnum<ConnectionType>(),
                    ConnectionString = (string)obj["connectionString"],
                };
            }

            // Any token that is not a JSON object, such as an array or a plain value, yields null
            // rather than an exception.
            return null;
        }
    }

    public static class RememberedDeviceExtensions
    {
        public static JObject ToJObject(this RememberedDevice device)
        {
            // A null device gives null, mirroring FromJToken, so an absent device stays null
            // through a round trip.
            if (device != null)
            {
                return new JObject(
                    new JProperty("identifier", device.Identifier),
                    new JProperty("model", device.Model),
                    new JProperty("deviceType", device.DeviceType),
                    new JProperty("connectionType", device.ConnectionType),
                    new JProperty("connectionString", device.ConnectionString)
                    );
            }

            return null;
        }
    }
}
