using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines instrument status.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<InstrumentStatus>))]
public enum InstrumentStatus
{
    /// <summary>
    /// The instrument is stopped; PIM measurements are not running.
    /// </summary>
    Stopped,
    /// <summary>
    /// The instrument's test thread is idle.
    /// </summary>
    Paused,
    /// <summary>
    /// The instrument is running, test thread loop is processing.
    /// </summary>
    Running,
    Error,
    Warming,
    Measuring,
}
