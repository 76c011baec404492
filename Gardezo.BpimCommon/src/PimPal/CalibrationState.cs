using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon.PimPal;

/// <summary>
/// Current state of calibration.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CalibrationState>))]
public enum CalibrationState
{
    /// <summary>
    /// System is initialising.
    /// </summary>
    Initialising,
    /// <summary>
    /// Calibration mode is ready to run.
    /// </summary>
    Ready,
    /// <summary>
    /// Calibration mode in progress.
    /// </summary>
    Calibrating,
    /// <summary>
    /// Applying calibration data failed.
    /// </summary>
    ApplyFailed,
}
