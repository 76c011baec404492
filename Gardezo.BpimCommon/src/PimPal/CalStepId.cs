using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon.PimPal;

/// <summary>
/// Defines calibration steps.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CalStepId>))]
public enum CalStepId
{
    /// <summary>
    /// Measure first load.
    /// </summary>
    Load1,
    /// <summary>
    /// Measure second load.
    /// </summary>
    Load2,
    /// <summary>
    /// Change both ports from load to source.
    /// </summary>
    Source1,
    /// <summary>
    /// Change both ports back to load.
    /// </summary>
    Source2,
}
