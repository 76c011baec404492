using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon.PimPal;

/// <summary>
/// Defines standard types.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StandardType>))]
public enum StandardType
{
    /// <summary>
    /// Load standard.
    /// </summary>
    Load,
    /// <summary>
    /// Source standard.
    /// </summary>
    Source
}
