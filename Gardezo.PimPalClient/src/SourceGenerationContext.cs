using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardezo.PimPalClient
{
    [JsonSourceGenerationOptions(Converters = new[] { typeof(global::Gardezo.Platform.UtcDateTimeJsonConverter) }, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, PropertyNameCaseInsensitive = true, WriteIndented = true)]
    [JsonSerializable(typeof(Dictionary<RlStandardType, List<string>>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(Verification))]
    internal partial class SourceGenerationContext : JsonSerializerContext
    {
    }
}
