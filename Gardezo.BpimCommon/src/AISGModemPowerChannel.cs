using System.Text.Json.Serialization;

namespace Gardezo.BpimCommon;

/// <summary>
/// Defines the AISG modem power channel.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AISGModemPowerChannel>))]
public enum AISGModemPowerChannel
{
    /// <summary>
    /// Channel off.
    /// </summary>
    Off,
    /// <summary>
    /// RS485 channel.
    /// </summary>
    RS485,
    /// <summary>
    /// RF channel.
    /// </summary>
    RF,
}
