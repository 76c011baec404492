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
    Source,
    /// <summary>
    /// Residual PIM step: collects residual PIM results.
    /// </summary>
    Calibration,
    /// <summary>
    /// No standard fitted (noise floor steps).
    /// </summary>
    None
}
