using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon.PimPal;

/// <summary>
/// Current state of a calibration step.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PimPalStepStatus>))]
public enum PimPalStepStatus
{
    /// <summary>
    /// The step is awaiting execution.
    /// </summary>
    Waiting,
    /// <summary>
    /// The step is in progress.
    /// </summary>
    InProgress,
    /// <summary>
    /// The step is complete.
    /// </summary>
    Complete,
}
