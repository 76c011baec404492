using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines measurement type (mode selection).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MeasurementType>))]
public enum MeasurementType
{
    /// <summary>
    /// Passive intermodulation measurement.
    /// </summary>
    PIM,
    /// <summary>
    /// Return loss measurement.
    /// </summary>
    RL,
    /// <summary>
    /// Spectrum measurement.
    /// </summary>
    Spectrum,
}
