using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines module status.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModuleStatus>))]
public enum ModuleStatus
{
    /// <summary>
    /// No module connection.
    /// </summary>
    NotConnected,
    /// <summary>
        /// Module does not have power.
    /// </summary>
    NoPower,
    /// <summary>
        /// Module is uncalibrated.
    /// </summary>
    Uncalibrated,
    /// <summary>
        /// Module is in use and unavailable.
    /// </summary>
    InUse,
    /// <summary>
        /// Module is available.
    /// </summary>
    Available,
    Injected,
    Instrument_Not_Injected,
    Idle,
    ERROR,
}
