using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines trigger mode.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TriggerMode>))]
public enum TriggerMode
{
    /// <summary>
    /// Triggered once, returns to 'Stop'.
    /// </summary>
    Single,
    /// <summary>
    /// Triggers are looped until an abort is called.
    /// </summary>
    Continuous,
}
