namespace Gardezo.BpimCommon;

/// <summary>
/// Defines the purpose of the measurement.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<Use>))]
public enum Use
{
    /// <summary>
    /// Engineering (default).
    /// </summary>
    Engineering,
    /// <summary>
    /// Production (relaxed error checking).
    /// </summary>
    Production,
    /// <summary>
    /// Calibration (module status not "shortened").
    /// </summary>
    Calibration,
}
